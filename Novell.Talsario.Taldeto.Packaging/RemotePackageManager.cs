/*
 * Exposes the local package, patch, pattern, product, lock, checkpoint and history operations to
 * remote clients through .NET Remoting, with each public method passing through to a static
 * manager (PackageManager, Patch, Pattern, Product, RollbackManager, LockManager, PackageHistory).
 * Results go out as plain info objects built by the static helpers, and info objects sent back by
 * clients are turned into server-side objects before any manager sees them. Each conversion to an
 * info records a weak reference to its source in the shared refs table. A later lookup with an
 * info the table matches gets the live object without a query. Otherwise it falls back to looking
 * the object up by Id, and for packages then by name, version, release, epoch and arch.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Collections;
using System.Runtime.Remoting;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using ResolverInfo = Novell.Talsario.Taldeto.Packaging.Public.ResolverInfo;

namespace Novell.Talsario.Taldeto.Packaging {
	// This is our interface for remote clients.
	public class RemotePackageManager : MarshalByRefObject, IPackageManager {

		/// <summary>
		/// Static and wrapped by Hashtable.Synchronized, so every instance and remoting thread
		/// shares one table mapping info objects to the resolvables they were built from. The
		/// values are WeakReferences, so the table alone does not keep a resolvable alive, and
		/// readers check IsAlive before using the target.
		/// </summary>
		private static Hashtable refs = Hashtable.Synchronized (new Hashtable ());

		[Privilege("view")]
		public PackageInfo[] GetUpdates ()
		{
			// GetPackageInfoArray turns a null result into an empty array, so remote callers
			// always receive an array here.
			return GetPackageInfoArray (PackageManager.GetUpdates ());
		}

		[Privilege("view")]
		public PackageInfo[] GetAvailablePackages (CatalogInfo info)
		{
			// Clients send only the catalog's Id, so the server-side Catalog is looked up here and
			// PackageManager works with its own object.
			Catalog cat = BundleManager.LookupCatalogById (info.Id);
			return GetPackageInfoArray (PackageManager.GetAvailablePackages (cat));
		}

		[Privilege("view")]
		public PackageInfo[] GetUpdates (CatalogInfo info)
		{
			Package[] pkgs = PackageManager.GetUpdates (BundleManager.LookupCatalogById (info.Id));
			return GetPackageInfoArray (pkgs);
		}

		[Privilege("view")]
		public PackageInfo GetLatestVersion (string name, bool subscribedOnly)
		{
			// If no package matches, GetPackageInfo(null) returns null, and that null is what the
			// client receives.
			Package p = PackageManager.GetLatestVersion (name, subscribedOnly);
			return GetPackageInfo (p);
		}

		[Privilege("view")]
		public PackageInfo[] Query (IList query)
		{
			// Same as the params overload below; the two differ only in how the client packs the
			// query terms.
			return GetPackageInfoArray (PackageManager.Query (query));
		}

		[Privilege("view")]
		public PackageInfo[] Query (params object[] query)
		{
			return GetPackageInfoArray (PackageManager.Query (query));
		}

		[Privilege("view")]
		public PackageInfo[] QueryLatest (IList query)
		{
			return GetPackageInfoArray (PackageManager.QueryLatest (query));
		}

		public PackageInfo QueryFile (string file)
		{
			// A null result from PackageManager becomes a null PackageInfo rather than an
			// exception.
			return GetPackageInfo (PackageManager.QueryFile (file));
		}
			
		[Privilege("view")]
		public string[] FileList (PackageInfo info)
		{
			// GetPackage resolves the client's info through the weak-reference table first, then
			// by Id, then by name, version, release, epoch and arch.
			Package p = GetPackage (info);
			return PackageManager.GetFileList (p);
		}

		[Privilege("view")]
		public PackageInfo[] FindPackageForFile (string filename)
		{
			return GetPackageInfoArray (PackageManager.FindPackageForFile (filename));
		}

		[Privilege("view")]
		public ResolvableDepsInfo GetPackageDependencyInfo (PackageInfo info)
		{
			Package pkg = GetPackage (info);
			// A package that can't be resolved locally yields the shared Empty value rather than
			// an exception.
			if (pkg == null){
				return ResolvableDepsInfo.Empty;
			}
			
			return new ResolvableDepsInfo (){
				Provides = GetDepInfoArray (pkg.Provides),
				Requires = GetDepInfoArray (pkg.Requires),
				Conflicts = GetDepInfoArray (pkg.Conflicts),
				Obsoletes = GetDepInfoArray (pkg.Obsoletes)
			};
		}

		[Privilege("view")]
		public PackageAndDepInfo[] WhatProvides (DepInfo info)
		{
			// The DepInfo is rebuilt into a ResolvableDep so PackageManager can match it against
			// each package's Provides list.
			IEnumerable provides = PackageManager.Query ("Provides", "is", GetDep (info));
			ArrayList ret = new ArrayList ();
			foreach (Package p in provides){
				PackageAndDepInfo pd = new PackageAndDepInfo ();
				pd.Package = GetPackageInfo (p);
				// Scans for the provide entry with the same name, and a later match overwrites an
				// earlier one. Example: if a package provides libfoo 1.0 and then libfoo 1.1 and
				// info.Name is libfoo, Dep describes 1.1. If nothing matches by name, Dep stays as
				// the constructor left it.
				foreach (ResolvableDep dep in p.Provides)
					if (dep.Name == info.Name)
						pd.Dep = GetDepInfo (dep);

				ret.Add (pd);
			}
			return (PackageAndDepInfo[]) ret.ToArray (typeof (PackageAndDepInfo));
		}

		[Privilege("view")]
		public PackageAndDepInfo[] WhatRequires (DepInfo info)
		{
			// Mirrors WhatProvides, but matches against and scans each package's Requires list.
			IEnumerable requires = PackageManager.Query ("Requires", "is", GetDep (info));
			ArrayList ret = new ArrayList ();
			foreach (Package p in requires){
				PackageAndDepInfo pd = new PackageAndDepInfo ();
				pd.Package = GetPackageInfo (p);
				foreach (ResolvableDep dep in p.Requires)
					if (dep.Name == info.Name)
						pd.Dep = GetDepInfo (dep);

				ret.Add (pd);
			}
			return (PackageAndDepInfo[]) ret.ToArray (typeof (PackageAndDepInfo));
		}

		[Privilege("view")]
		public PackageAndDepInfo[] WhatConflicts (DepInfo info)
		{
			// Mirrors WhatProvides, but matches against and scans each package's Conflicts list.
			IEnumerable conflicts = PackageManager.Query ("Conflicts", "is", GetDep (info));
			ArrayList ret = new ArrayList ();
			foreach (Package p in conflicts){
				PackageAndDepInfo pd = new PackageAndDepInfo ();
				pd.Package = GetPackageInfo (p);
				foreach (ResolvableDep dep in p.Conflicts)
					if (dep.Name == info.Name)
						pd.Dep = GetDepInfo (dep);

				ret.Add (pd);
			}
			return (PackageAndDepInfo[]) ret.ToArray (typeof (PackageAndDepInfo));
		}

		[Privilege("view")]
		public ITransaction GetCurrentTransaction ()
		{
			// Each call wraps the manager's current transaction in a new RemoteTransaction, so two
			// calls return two distinct wrappers.
			return new RemoteTransaction (PackageManager.Transaction);
		}

		[Privilege("view")]
		public ResolverInfo VerifySystem ()
		{
			ResolverResult result = PackageManager.Verify ();
			return GetResolverInfo (result);
		}

		[Privilege("view")]
		public ResolverInfo ResolveDependencies (ResolvableInfo[] installs, ResolvableInfo[] upgrades, ResolvableInfo[] removals)
		{
			// GetResolvableArray maps a null array to an empty one and throws ZenException for any
			// entry it can't resolve, so the resolver never receives nulls.
			ResolverResult result = PackageManager.Resolve (GetResolvableArray (installs), GetResolvableArray (upgrades), GetResolvableArray (removals));
			return GetResolverInfo (result);
		}

		[Privilege("view")]
		public ITransaction Transact (ResolvableInfo[] inPackages, ResolvableInfo[] upPackages, ResolvableInfo[] outPackages, TransactionFlags flags)
		{
			// All three arrays are converted before CreateTransaction runs, so one unknown
			// resolvable aborts the call before any transaction exists.
			IResolvable[] inPkgs = GetResolvableArray (inPackages);
			IResolvable[] upPkgs = GetResolvableArray (upPackages);
			IResolvable[] outPkgs = GetResolvableArray (outPackages);
			Transaction t = PackageManager.CreateTransaction (inPkgs, upPkgs, outPkgs, flags);
			return new RemoteTransaction (t);
		}

		[Privilege("view")]
		public ITransaction Rollback (DateTime when, TransactionFlags flags)
		{
			// PackageManager.Rollback computes the changes needed to return to the given time, and
			// that result is handed to the CreateTransaction overload that takes it with flags.
			return new RemoteTransaction (PackageManager.CreateTransaction (PackageManager.Rollback (when), flags));
		}

		[Privilege("view")]
		public void GetRollbackActions (DateTime when, out PackageInfo[] installs, out PackageInfo[] removals)
		{
			// The installs and removals lists come from RollbackManager, and a null list becomes
			// an empty array.
			RollbackInfo info = RollbackManager.GetRollbackInfo (when);
			installs = GetPackageInfoArray (info.Installs);
			removals = GetPackageInfoArray (info.Removals);
		}

		[Privilege("view")]
		public string[] LookupLicenseFromPackages (PackageInfo[] packages)
		{
			return null;
		}

		[Privilege("view")]
		public PackageInfo[] GetPackagesForBundle (BundleInfo info)
		{
			// The cast yields null for a missing bundle or one that isn't a PackageBundle, and the
			// client then gets null rather than an empty array.
			PackageBundle b = RemoteBundleManager.GetBundle (info) as PackageBundle;
			if (b == null)
				return null;

			return GetPackageInfoArray (b.Packages);
		}

		[Privilege("view")]
		public byte[] Dump () 
		{
			return PackageManager.Dump ();
		}

		[Privilege("view")]
		public PackageLogInfo[] QueryLog (IList query)
		{
			// PackageHistory entries are flattened into PackageLogInfo values by GetLogInfo.
			return GetLogInfo (PackageHistory.Query (query));
		}

		[Privilege("view")]
		public PackageLogInfo[] QueryLog (params object[] query)
		{
			return GetLogInfo (PackageHistory.Query (query));
		}

		[Privilege("view")]
		public CheckPoint[] GetCheckPoints ()
		{
			// The checkpoint array is returned as RollbackManager exposes it, without conversion.
			return RollbackManager.CheckPoints;
		}

		public CheckPoint LookupCheckPoint (string name)
		{
			return RollbackManager.LookupCheckPoint (name);
		}

		public void AddCheckPoint (string name)
		{
			RollbackManager.AddCheckPoint (name);
		}

		public void AddCheckPoint (string name, DateTime date)
		{
			RollbackManager.AddCheckPoint (name, date);
		}

		public void RemoveCheckPoint (CheckPoint cp)
		{
			RollbackManager.RemoveCheckPoint (cp);
		}

		private ResolvableLockInfo[] GetResolvableLockInfo (ResolvableLock[] resLocks)
		{
			// The result is sized to the input, and each slot is filled by the static single-lock
			// overload below.
			ResolvableLockInfo[] locks = new ResolvableLockInfo [resLocks.Length];
			int i = 0;
			
			foreach (ResolvableLock resLock in resLocks) {
				locks [i++] = GetResolvableLockInfo (resLock);
			}
			
			return locks;
		}

		public ResolvableLockInfo[] GetLocks ()
		{
			return GetResolvableLockInfo (LockManager.GetLocks ());
		}

		public void AddLock (ResolvableLockInfo info)
		{
			// The client's info is rebuilt into a ResolvableLock before LockManager stores it.
			LockManager.AddLock (GetResolvableLock (info));
		}

		public void RemoveLock (int lockId)
		{
			LockManager.RemoveLock (lockId);
		}

		[Privilege("view")]
		public PatchInfo[] GetPatches ()
		{
			// A null catalog Id selects patches from every catalog.
			return GetPatches (null);
		}

		[Privilege("view")]
		public PatchInfo[] GetPatches (string catalogId)
		{
			if (catalogId == null) {
				return GetPatchInfo (Patch.GetAll ());
			}

			Catalog patchCatalog = BundleManager.LookupCatalogById (catalogId);
			// An Id that names no catalog raises ZenException instead of returning an empty list.
			if (patchCatalog == null) {
				throw new ZenException ("Catalog not found");
			}
			return GetPatchInfo (Patch.GetByCatalog (patchCatalog));
		}

		[Privilege("view")]
		public PatchInfo[] QueryPatches (IList query)
		{
			return GetPatchInfo (Patch.Query (query));
		}

		[Privilege("view")]
		public PatchInfo[] QueryPatches (params object[] query)
		{
			return GetPatchInfo (Patch.Query (query));
		}

		[Privilege("view")]
		public PatchInfo[] QueryLatestPatches (IList query)
		{
			return GetPatchInfo (Patch.QueryLatest (query));
		}

		[Privilege("view")]
		public PatchInfo GetLatestPatch (string name, bool subscribedOnly)
		{
			// GetPatchInfo returns null for a null patch, so a missing patch reaches the client as
			// null.
			return GetPatchInfo (Patch.GetLatestPatch (name, subscribedOnly)); 
		}

		[Privilege("view")]
		public PatchInfo[] GetPatchUpdates()
		{
			return GetPatchInfo (Patch.GetUpdates ());
		}

		[Privilege("view")]
		public PatchInfo[] GetPatchUpdates (CatalogInfo info)
		{
			return GetPatchInfo (Patch.GetUpdates (BundleManager.LookupCatalogById (info.Id)));
		}

		[Privilege("view")]
		public ResolvableDepsInfo GetPatchDependencyInfo (PatchInfo info)
		{
			// A PatchInfo is a ResolvableInfo, so GetPatch looks the patch up by its Id alone.
			Patch p = GetPatch (info);
			if (p == null){
				return ResolvableDepsInfo.Empty;
			}
			
			return new ResolvableDepsInfo (){
				Provides = GetDepInfoArray (p.Provides),
				Requires = GetDepInfoArray (p.Requires),
				Conflicts = GetDepInfoArray (p.Conflicts),
				Obsoletes = GetDepInfoArray (p.Obsoletes)
			};
		}

		[Privilege("view")]
		public ResolvableInfo[] GetPatterns ()
		{
			// A null catalog Id selects patterns from every catalog.
			return GetPatterns (null);
		}

		[Privilege("view")]
		public ResolvableInfo[] GetPatterns (string catalogId)
		{
			if (catalogId == null) {
				return GetResolvableInfo (Pattern.GetAll ());
			}

			Catalog patternCatalog = BundleManager.LookupCatalogById (catalogId);
			// An Id that names no catalog raises ZenException instead of returning an empty list.
			if (patternCatalog == null) {
				throw new ZenException ("Catalog not found");
			}
			return GetResolvableInfo (Pattern.GetByCatalog (patternCatalog));
		}

		[Privilege("view")]
		public ResolvableInfo[] QueryPatterns (IList query)
		{
			return GetResolvableInfo (Pattern.Query (query));
		}

		[Privilege("view")]
		public ResolvableInfo[] QueryPatterns (params object[] query)
		{
			return GetResolvableInfo (Pattern.Query (query));
		}

		[Privilege("view")]
		public ResolvableInfo[] QueryLatestPatterns (IList query)
		{
			return GetResolvableInfo (Pattern.QueryLatest (query));
		}

		[Privilege("view")]
		public ResolvableInfo GetLatestPattern (string name, bool subscribedOnly)
		{
			return GetResolvableInfo (Pattern.GetLatestPattern (name, subscribedOnly)); 
		}

		[Privilege("view")]
		public ResolvableInfo[] GetProducts ()
		{
			// Products are listed from all catalogs, since there is no per-catalog overload.
			return GetResolvableInfo (Product.GetAll ());
		}

		[Privilege("view")]
		public ResolvableInfo[] QueryProducts (IList query)
		{
			return GetResolvableInfo (Product.Query (query));
		}

		[Privilege("view")]
		public ResolvableInfo[] QueryProducts (params object[] query)
		{
			return GetResolvableInfo (Product.Query (query));
		}

		[Privilege("view")]
		public ResolvableInfo[] QueryLatestProducts (IList query)
		{
			return GetResolvableInfo (Product.QueryLatest (query));
		}

		[Privilege("view")]
		public ResolvableInfo GetLatestProduct (string name, bool subscribedOnly)
		{
			return GetResolvableInfo (Product.GetLatestProduct (name, subscribedOnly)); 
		}

		// Helper functions.

		public static ResolvableInfo GetResolvableInfo (IResolvable resolvable)
		{
			// A null input gives null. Otherwise the shared overload below fills a fresh
			// ResolvableInfo.
			if (resolvable == null)
				return null;
			
			ResolvableInfo info = new ResolvableInfo ();
			GetResolvableInfo (info, resolvable);
			return info;
		}

		public static ResolvableInfo GetResolvableInfo (ResolvableInfo info, IResolvable resolvable)
		{
			// The type checks run in order and the first match wins. A resolvable of none of these
			// types gets Invalid, which GetResolvable later rejects with ZenException.
			if (resolvable is Package){
				info.Type = ResolvableType.Package;
			}
			else if (resolvable is Script) {
				info.Type = ResolvableType.Script;
			}
			else if (resolvable is Message) {
				info.Type = ResolvableType.Message;
			}
			else if (resolvable is Patch) {
				info.Type = ResolvableType.Patch;
			}
			else if (resolvable is Pattern) {
				info.Type = ResolvableType.Pattern;
			}
			else if (resolvable is Product) {
				info.Type = ResolvableType.Product;
			}
			else
				info.Type = ResolvableType.Invalid;
			info.Id = resolvable.Id;
			info.Name = resolvable.Name;
			info.Version = resolvable.VersionToString ();
			info.Arch = ArchUtility.ToString (resolvable.Arch);
			info.IsInstalled = resolvable.IsInstalled;
			// Set to false here for every resolvable. Only GetPackageInfo checks the installed
			// catalog for the name.
			info.IsNameInstalled = false;
			info.Description = resolvable.Description;
			info.Category = resolvable.Category;
			info.License = resolvable.License;
			// Without a catalog, the three catalog fields keep whatever the info already held.
			if (resolvable.Catalog != null) {
				info.CatalogId = resolvable.Catalog.Id;
				info.CatalogName = resolvable.Catalog.Name;
				info.CatalogDisplayName = resolvable.Catalog.DisplayName;
			}
			info.Summary = resolvable.Summary;

			// Add it to our table so that we can find the
			// corresponding IResolvable quickly.
			refs [info] = new WeakReference (resolvable);

			return info;
		}

		public static ResolvableInfo[] GetResolvableInfo(IEnumerable resolvables)
		{
			// The foreach cast requires every element to be an IResolvable, and null elements
			// become null entries in the result.
			ArrayList ret = new ArrayList ();
			foreach (IResolvable r in resolvables)
				ret.Add (GetResolvableInfo (r));

			return (ResolvableInfo[]) ret.ToArray (typeof (ResolvableInfo));
		}

		public static PatchInfo GetPatchInfo (Patch patch)
		{
			if (patch == null)
				return null;
			
			PatchInfo info = new PatchInfo ();
			// The base overload fills the common fields and registers the PatchInfo in refs, and
			// then the patch-specific fields are added.
			GetResolvableInfo (info, patch);

			info.Status = patch.Status;
			info.PatchId = patch.PatchId;
			info.CreationTime = patch.CreationTime;
			info.RebootRequired = patch.RebootRequired;
			info.RestartRequired = patch.RestartRequired;
			info.IsInteractive = patch.IsInteractive;
			return info;
		}

		public static PatchInfo[] GetPatchInfo(IEnumerable patches)
		{
			ArrayList ret = new ArrayList ();
			// Each element is cast to Patch, so this helper accepts only collections of patches.
			foreach (Patch patch in patches)
				ret.Add (GetPatchInfo (patch));

			return (PatchInfo[]) ret.ToArray (typeof (PatchInfo));
		}

		public static IResolvable GetResolvable(ResolvableInfo info)
		{
			// Check if we have a remote object that we can use.
			WeakReference wr = (WeakReference) refs [info];
			// A live entry in the table is returned as is, without querying any manager.
			if (wr != null && wr.IsAlive) {
				return wr.Target as IResolvable;
			}
			
			// With no live entry, the stored Type chooses which manager looks the Id up. Invalid,
			// or any other value, raises ZenException.
			switch (info.Type) {
			case ResolvableType.Package :
				return GetPackage (info);
			case ResolvableType.Script :
				return GetScript (info);
			case ResolvableType.Message :
				return GetMessage (info);
			case ResolvableType.Patch :
				return GetPatch (info);
			case ResolvableType.Pattern :
				return GetPattern (info);
			case ResolvableType.Product :
				return GetProduct (info);
			default :
				throw new ZenException ("Invalid resolvable type");
			}
		}

		public static IResolvable[] GetResolvableArray (ResolvableInfo[] infos)
		{
			// A null array becomes an empty array, so callers can pass null for "none".
			if (infos == null)
				return new IResolvable [0];
			
			IResolvable[] pkgs = new IResolvable [infos.Length];

			int i = 0;
			foreach (ResolvableInfo info in infos) {
				IResolvable r = GetResolvable (info);
				// Every entry must resolve, so the result has the same length as the input and no
				// nulls. The first failure throws ZenException naming that info.
				if (r == null)
					throw new ZenException (String.Format ("Can not find resolvable {0}", info));
				pkgs[i++] = r;
			}
			
			return pkgs;
		}

		public static Script GetScript (ResolvableInfo info)
		{
			return Script.GetById (info.Id);
		}

		public static Message GetMessage (ResolvableInfo info)
		{
			return Message.GetById (info.Id);
		}

		public static Patch GetPatch (ResolvableInfo info)
		{
			return Patch.GetById (info.Id);
		}

		public static Patch[] GetPatch (ResolvableInfo[] infos)
		{
			// Unlike GetResolvableArray, patches that can't be found stay as null slots.
			Patch[] ps = new Patch [infos.Length];

			int i = 0;
			foreach (ResolvableInfo info in infos) {
				ps [i++] = GetPatch (info);
			}
			
			return ps;
		}

		public static Pattern GetPattern (ResolvableInfo info)
		{
			return Pattern.GetById (info.Id);
		}

		public static Product GetProduct (ResolvableInfo info)
		{
			return Product.GetById (info.Id);
		}

		/// <summary>
		/// Packages are converted here without GetResolvableInfo and fill PackageInfo's own fields,
		/// including installed size, file name and bundles.
		/// </summary>
		public static PackageInfo GetPackageInfo(Package pkg)
		{
			if (pkg == null)
				return null;

			PackageInfo info = new PackageInfo ();
			info.Id = pkg.Id;
			info.Name = pkg.Name;
			info.Version = pkg.VersionToString ();
			info.Arch = ArchUtility.ToString (pkg.Arch);
			info.IsInstalled = pkg.IsInstalled;
			info.IsNameInstalled = false;
			ResolvableCatalog installed = PackageManager.InstalledPackages;
			// IsNameInstalled is true when any installed package shares the name. Example: with
			// foo 1.0 installed, foo 2.0 from a catalog reports IsInstalled false and
			// IsNameInstalled true.
			if (installed.ContainsName(pkg.Name))
				info.IsNameInstalled = true;
			info.CatalogId = pkg.Catalog.Id;
			info.CatalogName = pkg.Catalog.Name;
			info.CatalogDisplayName = pkg.Catalog.DisplayName;

			// A package in no bundle leaves Bundles null, not an empty array.
			Bundle[] bundles = PackageBundle.GetBundles(pkg);
			if (bundles == null)
				info.Bundles = null;
			else
				info.Bundles = RemoteBundleManager.GetBundleInfo(bundles);
			
			info.InstalledSize = pkg.InstalledSize;
			info.Summary = pkg.Summary;
			info.Description = pkg.Description;

			info.Filename = pkg.FileName;
			info.FileSize = pkg.FileSize;

			// Add it to our table so that we can find the
			// corresponding IResolvable quickly.
			refs [info] = new WeakReference (pkg);

			return info;
		}

		/// <summary>
		/// Resolution runs in three steps: the weak-reference table, then a query by Id, then a
		/// query on name, version, release, epoch and arch. The first result of a query is
		/// returned.
		/// </summary>
		public static Package GetPackage(PackageInfo info)
		{
			// Check if we have a remote object that we can use.
			WeakReference wr = (WeakReference) refs [info];
			if (wr != null && wr.IsAlive) {
				return wr.Target as Package;
			}

			// Check if we already have a package with that Id.
			foreach (Package old_package in PackageManager.Query("Id", QueryType.Equal, info.Id))
				return old_package;
			
			// Lookup the package.
			Arch arch = ArchUtility.FromString (info.Arch);
			// The info's Version string is parsed by VersionFromString into the version, release
			// and epoch values matched below.
			ResolvableDep dep = ResolvableDep.VersionFromString (info.Version);
			foreach (Package package in PackageManager.Query (
				"Name", QueryType.Equal, info.Name, QueryType.And,
				"Version", QueryType.Equal, dep.Version, QueryType.And,
				"Release", QueryType.Equal, dep.Release, QueryType.And,
				"Epoch", QueryType.Equal, dep.Epoch, QueryType.And,
				"Arch", QueryType.Equal, arch))
				return package;
			
			// We don't have a local package for that PackageInfo.
			return null;
		}

		/// <summary>
		/// Same lookup as the PackageInfo overload but without the refs table. GetResolvable uses
		/// this overload after it has checked the table itself.
		/// </summary>
		public static Package GetPackage(ResolvableInfo info)
		{
			foreach (Package package in PackageManager.Query (
				"Id", QueryType.Equal, info.Id))
				return package;

			Arch arch = ArchUtility.FromString (info.Arch);
			ResolvableDep dep = ResolvableDep.VersionFromString (info.Version);
			foreach (Package package in PackageManager.Query (
				"Name", QueryType.Equal, info.Name, QueryType.And,
				"Version", QueryType.Equal, dep.Version, QueryType.And,
				"Release", QueryType.Equal, dep.Release, QueryType.And,
				"Epoch", QueryType.Equal, dep.Epoch, QueryType.And,
				"Arch", QueryType.Equal, arch))
				return package;

			return null;
		}

		public static Package[] GetPackageArray(PackageInfo[] infos)
		{
			// Infos that resolve to nothing are dropped, so the result can be shorter than the
			// input.
			ArrayList ret = new ArrayList ();
			foreach (PackageInfo info in infos) {
				Package p = GetPackage (info);
				if (p != null)
					ret.Add (p);
			}

			return (Package[]) ret.ToArray (typeof (Package));
		}

		public static PackageInfo[] GetPackageInfoArray(IEnumerable input)
		{
			// A null sequence gives an empty array, so callers don't have to check for null.
			if (input == null)
				return new PackageInfo [0];
			
			ArrayList ret = new ArrayList ();
			foreach (Package p in input)
				ret.Add (GetPackageInfo (p));

			return (PackageInfo[]) ret.ToArray (typeof (PackageInfo));
		}

		// Miscellaneous.

		private static ResolvableDep GetDep (DepInfo info)
		{
			// The version fields come from parsing the Version string, and name, operation and
			// target are then set from the DepInfo fields.
			ResolvableDep dep = ResolvableDep.VersionFromString (info.Version);
			dep.Name = info.Name;
			dep.Operation = ResolvableDep.OperationFromString (info.Relation);
			dep.Target = info.Target;
			return dep;
		}

		private static DepInfo GetDepInfo (ResolvableDep dep)
		{
			// A null dependency maps to the shared Empty value rather than null.
			if (dep == null)
				return DepInfo.Empty;

			return new DepInfo (){
				Name = dep.Name,
				Version = dep.VersionToString (),
				Relation = ResolvableDep.OperationToString (dep.Operation),
				Target = dep.Target
			};
		}

		private static DepInfo[] GetDepInfoArray(IEnumerable input)
		{
			// A null sequence gives an empty array, so dependency fields are never null for a
			// resolved resolvable.
			if (input == null)
				return new DepInfo [0];
			
			ArrayList ret = new ArrayList ();
			foreach (ResolvableDep dep in input)
				ret.Add (GetDepInfo (dep));

			return (DepInfo[]) ret.ToArray (typeof (DepInfo));
		}

		private ResolverInfo GetResolverInfo(ResolverResult result)
		{
			ResolverInfo info = new ResolverInfo ();
			// On success only Items is filled, with each resolvable converted (and registered in
			// refs). On failure only FailureInfo is set, and Items is left unassigned.
			if (result.IsSuccessful){
				info.Items = new ResolvedItemInfo [result.Items.Length];
				int i = 0;
				foreach (ResolvedItem item in result.Items){
					ResolvedItemInfo r = new ResolvedItemInfo ();
					r.Type = item.Type;
					r.Resolvable = GetResolvableInfo (item.Resolvable);
					r.Details = item.Details;
					info.Items [i++] = r;
				}
			} else {
				info.FailureInfo = result.FailureInfo;
			}
			return info;
		}

		private static PackageLogInfo[] GetLogInfo(IEnumerable entries)
		{
			ArrayList ret = new ArrayList ();
			foreach (PackageHistoryEntry entry in entries){
				// Assigning its fields without new compiles only because PackageLogInfo is a
				// struct. ret.Add therefore stores a boxed copy of each value.
				PackageLogInfo info;

				info.Time = entry.Date;
				info.Action = PackageHistory.OperationToString(entry.Operation);
				info.Name = entry.Name;

				info.InitialVersion = null;
				info.FinalVersion = null;
				
				// InitialVersion or FinalVersion stays null when the entry's Old or New side has
				// no Version.
				if (entry.Old.Version != null)
					info.InitialVersion = entry.Old.VersionToString ();
				if (entry.New.Version != null)
					info.FinalVersion = entry.New.VersionToString ();
				ret.Add (info);
			}
			return (PackageLogInfo[]) ret.ToArray (typeof (PackageLogInfo));
		}

		private static ResolvableLockInfo GetResolvableLockInfo (ResolvableLock resLock)
		{
			// The lock's catalog string becomes CatalogName, and its importance is turned into
			// text by Package.ImportanceToString.
			return new ResolvableLockInfo(){
				Id = resLock.Id,
				Dep = GetDepInfo (resLock.Dependency),
				CatalogName = resLock.Catalog,
				Glob = resLock.Glob,
				Importance = Package.ImportanceToString(resLock.Importance),
				ImportanceGreaterOrEqual = resLock.ImportanceGreaterOrEqual
			};
		}

		/// <summary>
		/// Reverses GetResolvableLockInfo. The dependency is rebuilt by GetDep and the importance
		/// text is parsed by Package.ImportanceFromString. The info's Id is not read here.
		/// </summary>
		private static ResolvableLock GetResolvableLock(ResolvableLockInfo info)
		{
			ResolvableDep dep = GetDep (info.Dep);
			ResolvableLock resLock = new ResolvableLock (dep);

			resLock.Catalog = info.CatalogName;
			resLock.Glob = info.Glob;
			resLock.Importance = Package.ImportanceFromString (info.Importance);
			resLock.ImportanceGreaterOrEqual = info.ImportanceGreaterOrEqual;
			
			return resLock;
		}
	}
}
