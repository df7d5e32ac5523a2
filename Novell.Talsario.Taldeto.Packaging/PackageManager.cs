//
// PackageManager.cs
//


using System;
using System.Collections;
using System.Security.Principal;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto.Packaging {
    public class PackageManager {
	/// <summary>
	/// installed holds the packages present on the system, and it is also one of the collections
	/// merged into packages, so every query over packages sees installed entries alongside the
	/// available catalogs.
	/// </summary>
	static SystemResolvableCatalog installed;
	static MultiResolvableCatalog packages;

	/// <summary>
	/// Raised with the added catalog as sender while the packages lock is still held, so handlers
	/// run inside that lock.
	/// </summary>
	static public EventHandler AvailablePackagesAdded;
	static public EventHandler AvailablePackagesRemoved;

	public PackageManager ()
	{
	}

	/// <summary>
	/// Sets up the shared state once per process. The installed catalog is merged into packages
	/// first, and its Changed event then keeps IsInstalled flags current across all packages. The
	/// BundleManager catalog events feed AddAvailablePackages and RemoveAvailablePackages, so the
	/// available catalogs follow the bundle list without explicit calls.
	/// </summary>
	static PackageManager() 
	{
	    packages = new MultiResolvableCatalog();
	    installed = new SystemResolvableCatalog();

	    packages.AddCollection(installed);
	    installed.Changed += new EventHandler(OnInstalledChanged);

	    BundleManager.CatalogAdded += new CatalogHandler(OnCatalogAdded);
	    BundleManager.CatalogRemoved += new CatalogHandler(OnCatalogRemoved);
	}

	public static ResolvableCatalog InstalledPackages {
	    get { return installed; }
	}

	/// <summary>
	/// Set by CreateTransaction and cleared by TransactionDone when that transaction's progress
	/// stops; it is null while no transaction is running.
	/// </summary>
	static Transaction transaction;
	
	public static Transaction Transaction {
	    get {
		return transaction;
	    }
	}

	public static IEnumerable GetAvailablePackages (Catalog catalog)
	{
	    // Matches on the catalog's Name through the query engine, so catalog must not be null.
	    return Query ("Catalog", QueryType.Equal, catalog.Name);
	}
	
	public static void AddAvailablePackages (ResolvableCatalog pkgs)
	{
	    // The flags are set before the catalog joins packages, so no query sees its packages with
	    // stale IsInstalled values; this step runs outside the lock.
	    UpdateInstalledStatus (pkgs);
	    lock (packages) {
		packages.AddCollection (pkgs);
		if (AvailablePackagesAdded != null) {
		    AvailablePackagesAdded (pkgs, new EventArgs ());
		}
	    }
	}

	public static void RemoveAvailablePackages (ResolvableCatalog pkgs)
	{
	    lock (packages) {
		// Removing a catalog that was never added, or removing it twice, does nothing and raises
		// no event.
		if (packages.Contains (pkgs)) {
		    packages.RemoveCollection (pkgs);
		    if (AvailablePackagesRemoved != null) {
			AvailablePackagesRemoved (pkgs, new EventArgs ());
		    }
		}
	    }
	}

	public static Package[] GetUpdates ()
	{
	    return GetUpdates (null);
	}

	public static Package[] GetUpdates (Catalog catalog)
	{
	    // Keeps the newest installed version for each name; for example, with foo 1.0 and foo 1.2
	    // both installed, foo maps to 1.2.
	    Hashtable localVersions = new Hashtable ();
	    foreach (Package pkg in InstalledPackages) {
		Package localPkg = (Package)localVersions [pkg.Name];
		if (localPkg == null || pkg.CompareTo (localPkg) > 0)
		    localVersions [pkg.Name] = pkg;
	    }

	    IEnumerable availableList;
	    // Without a catalog, the candidates are uninstalled packages from subscribed catalogs.
	    // With a catalog, every package in it is considered, including installed ones, which then
	    // fail the newer-than check below.
	    if (catalog == null) {
		availableList = Query ("IsInstalled", QueryType.Equal, false,
				       QueryType.And,
				       "IsSubscribed", QueryType.Equal, true);
	    } else
		availableList = GetAvailablePackages (catalog);

	    Hashtable availableVersions = new Hashtable ();
	    foreach (Package pkg in availableList) {
		Package localPkg = localVersions [pkg.Name] as Package;
		Package bestPkg = availableVersions [pkg.Name] as Package;

		// A candidate counts only if its name is installed, its arch matches the newest installed
		// one, and it is newer than both that installed version and the best candidate so far. For
		// example, with foo 1.2 installed, foo 1.1 is dropped, while foo 1.3 and then foo 1.4 are
		// kept in turn, leaving 1.4. Names that are not installed never appear.
		if (localPkg != null && localPkg.Arch == pkg.Arch && pkg.CompareTo (localPkg) > 0 &&
		    (bestPkg == null || pkg.CompareTo (bestPkg) > 0))
		    availableVersions [pkg.Name] = pkg;
	    }

	    // The result follows Hashtable enumeration order and is not sorted.
	    return (Package[]) new ArrayList(availableVersions.Values).ToArray (typeof (Package));
	}

	public static Package[] GetInstalledVersions (string name)
	{
	    ArrayList localVersions = new ArrayList ();
	    foreach (Package pkg in Query ("IsInstalled", "is", true, "and", "Name", "is", name))
		localVersions.Add (pkg);

	    return (Package[])localVersions.ToArray (typeof (Package));
	}

	public static Package GetLatestVersion (string name)
	{
	    return GetLatestVersion (name, true);
	}

	public static Package GetLatestVersion (string name, bool subscribedOnly)
	{
	    // subscribedOnly is the value IsSubscribed must match; it is not a switch that widens the
	    // search.
	    IEnumerable list = Query ("Name", "is", name, "and",
					     "IsSubscribed" , "is", subscribedOnly);
	    // FilterPackagesForArch lists upgrade candidates before installable packages, so an
	    // upgrade is returned first when one exists. Returns null when nothing survives the arch
	    // and status filtering.
	    foreach (Package pkg in FilterPackagesForArch(list, false))
		return pkg;

	    return null;
	}

	public static ResolverResult Verify ()
	{
	    ResolverResult result;

	    // The Transaction block is held only while the backend works and is released in finally,
	    // so a throwing backend does not leave it held.
	    try {
		Transaction.Block();
		result = Backend.Current.Verify ();
	    } finally {
		Transaction.Allow();
	    }

	    return result;
	}

	public static ResolverResult Resolve (IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals)
	{
	    ResolverResult result;

	    // Uses the same block and release pairing as Verify.
	    try {
		Transaction.Block();
		result = Backend.Current.ResolveDependencies (installs, upgrades, removals);
	    } finally {
		Transaction.Allow();
	    }

	    return result;
	}

	public static RollbackInfo Rollback (System.DateTime when)
	{
	    RollbackInfo rb = RollbackManager.GetRollbackInfo(when);

	    // An empty rollback is reported as an error rather than returned as an empty result; rb is
	    // used without a null check.
	    if (rb.Installs.Length == 0 && rb.Removals.Length == 0)
		throw new ZenException(GettextCatalog.GetString ("No rollback actions to perform."));

	    return rb;
	}

	// -- Private methods -- //

	static void OnInstalledChanged(object o, EventArgs args) 
	{
	    // Any change to the installed catalog recomputes IsInstalled for every package in every
	    // merged catalog, which is a full pass over packages.
	    UpdateInstalledStatus(packages);
	}

	static void OnCatalogAdded(object o, Catalog catalog) 
	{
	    // Catalogs that are not ResolvableCatalog are ignored, both here and on removal.
	    ResolvableCatalog rc = catalog as ResolvableCatalog;
	    if (rc == null)
		return;

	    AddAvailablePackages(rc);
	}

	static void OnCatalogRemoved(object o, Catalog catalog) 
	{
	    ResolvableCatalog rc = catalog as ResolvableCatalog;
	    if (rc == null)
		return;

	    RemoveAvailablePackages(rc);	    
	}

	static void UpdateInstalledStatus(ResolvableCatalog pkgs)
	{
	    // IsInstalled is derived from membership in the installed catalog and overwrites whatever
	    // value the package held before.
	    foreach (Package pkg in pkgs)
		pkg.IsInstalled = installed.Contains(pkg);
	}

        /// <summary>
        /// Returns true for a null list, since nothing is requested. Otherwise a principal is
        /// required. Each Package whose name is already installed needs the "upgrade" role, and any
        /// other Package needs "install"; non-Package resolvables need no role. For example, one
        /// new package plus one already-installed name requires both roles.
        /// </summary>
        static bool CheckInstallPermissions (IResolvable[] resolvables)
        {
                if (resolvables == null)
                        return true;

                IPrincipal principal = IdentityManager.Instance.CurrentPrincipal;
                if (principal == null) {
                        return false;
                }

                bool findInstall = false;
                bool findUpgrade = false;
                ResolvableCatalog installedCatalog = InstalledPackages;

                foreach (IResolvable resolvable in resolvables) {
                        if (resolvable is Package) {
                                Package pkg = (Package)resolvable;
                                if (installedCatalog.ContainsName(pkg.Name))
                                        findUpgrade = true;
                                else
                                        findInstall = true;
                        }
                }

                if (findInstall && !principal.IsInRole("install"))
                        return false;

                if (findUpgrade && !principal.IsInRole("upgrade"))
                        return false;

                return true;
        }

        static bool CheckRemovePermissions (IResolvable[] resolvables)
        {
                if (resolvables == null)
                        return true;

                // A missing principal denies even an empty list, and a non-empty list needs the
                // "remove" role.
                IPrincipal principal = IdentityManager.Instance.CurrentPrincipal;
                if (principal == null)
                        return false;

                if (resolvables.Length > 0 && !principal.IsInRole("remove"))
                        return false;

                return true;
        }

        static bool CheckPermissions (IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals)
        {
                // Stops at the first failing check, so later lists are not inspected.
                return (CheckInstallPermissions(installs) &&
                        CheckInstallPermissions(upgrades) &&
                        CheckRemovePermissions(removals));
        }

        public static Transaction CreateTransaction (RollbackInfo rb, Novell.Talsario.Taldeto.Packaging.Public.TransactionFlags flags)
        {
                // Upgrades are passed as null, but rollback installs whose names are already
                // installed still need the "upgrade" role through the install check.
                if (!CheckPermissions (rb.Installs, null, rb.Removals))
                        throw new ZenException(GettextCatalog.GetString("You do not have permission to install and/or remove packages."));

                // The block taken here stays held after a successful return. It is released by
                // TransactionDone when the transaction's progress stops, or immediately in the
                // catch if building the transaction throws.
                Transaction.Block();
                try {
                        transaction = new Transaction();
                        transaction.Installs = rb.Installs;
                        transaction.Removals = rb.Removals;
                        transaction.RestoreFiles = rb.Files;
                        transaction.Flags = flags;
                } catch (Exception e) {
                        transaction = null;
                        Transaction.Allow();
                        throw e;
                }

                // After a successful creation, this handler is the only place in this class that
                // releases the block and clears transaction.
                transaction.TransactionProgress.Stopped += new ProgressUpdate (TransactionDone);

                return transaction;
        }

	public static Transaction CreateTransaction (IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals, Novell.Talsario.Taldeto.Packaging.Public.TransactionFlags flags)
	{
		if (!CheckPermissions (installs, upgrades, removals))
			throw new ZenException(GettextCatalog.GetString("You do not have permission to install and/or remove packages."));

		// Same block ownership as the rollback overload: the block is held until TransactionDone
		// runs.
		Transaction.Block();
		try {
			transaction = new Transaction();
			transaction.Installs = installs;
			transaction.Upgrades = upgrades;
			transaction.Removals = removals;
			transaction.Flags = flags;
		} catch (Exception e) {
			transaction = null;
			Transaction.Allow();
			throw e;
		}
		
		transaction.TransactionProgress.Stopped += new ProgressUpdate (TransactionDone);
		
		return transaction;
	}

	/// <summary>
	/// Releases the block taken by CreateTransaction and clears the current transaction so that a
	/// new one can be created.
	/// </summary>
	static void TransactionDone (Progress progress)
	{
		Transaction.Allow ();
		transaction = null;
	}

	/// <summary>
	/// Both overloads pass the query straight to the merged catalog, so results span the installed
	/// packages and every added catalog.
	/// </summary>
	public static IEnumerable Query (IList query)
	{
	    return packages.Query(query);
        }

	public static IEnumerable Query (params object[] query)
	{
	    return packages.Query(query);
	}
    
	/// <summary>
	/// Classifies pkg against installed packages with the same name. It returns -1 (skip) when a
	/// same-arch installed version is as new or newer, or when only another arch is installed and
	/// no arch was specified. It returns 0 when pkg upgrades the installed same-arch package, and 1
	/// when pkg is installable. For example, with foo 1.0 arch A installed: foo 1.1 A gives 0, foo
	/// 1.0 A gives -1, and foo 1.1 B gives -1, or 1 if specifiedArch.
	/// </summary>
	static int GetPackageStatus (Package pkg, bool specifiedArch)
	{
	    bool installedLowerArch = false;

	    foreach (Package installedPkg in installed.Query ("Name", "is", pkg.Name)) {
		installedLowerArch = true;
		// The first installed entry with the same arch decides the result; entries of other arches
		// only set the flag.
		if (installedPkg.Arch == pkg.Arch)
		    return pkg.CompareTo (installedPkg) <= 0 ? -1 : 0;
	    }

	    return installedLowerArch && !specifiedArch ? -1 : 1;
	}

        /// <summary>
        /// Reduces a query result to packages the daemon's arch can use. Upgrades are kept per name
        /// plus arch, with the newest winning. Installable packages are kept one per name, chosen
        /// by arch score and then by version.
        /// </summary>
        static IEnumerable FilterPackagesForArch (IEnumerable list, bool specifiedArch)
        {
            // The query returned (if any) to store the "installed updated"
            // and "best installable" packages in.
            Hashtable installedHash = new Hashtable ();
            Hashtable installableHash = new Hashtable ();

            foreach (IResolvable res in list) {
                    Package pkg = res as Package;
                    if (pkg == null)
                            continue;

                    // Ignore the entries that are not compatible with the arch.
                    int packageArchScore = ArchUtility.GetCompatability (DaemonProperties.Arch, pkg.Arch);
                    if (packageArchScore < 0)
                            continue;

                    // Classify the pkg to status.
                    int pkgStatus = GetPackageStatus (pkg, specifiedArch);

                    // Add it to the query if it is installed "update" or suit for install.
                    if (pkgStatus == 0) {
                            // Use package's full name as the 
                            // key to set the installed pkg list
                            string pkgFullName = 
                                    String.Format ("{0}.{1}", pkg.Name, pkg.Arch);
                            // Upgrades are keyed by name and arch, so each arch keeps its own
                            // newest upgrade.
                            Package existingPkg = installedHash [pkgFullName] as Package;
                            if (existingPkg == null
                                || pkg.CompareTo (existingPkg) > 0) {
                                installedHash [pkgFullName] = pkg;
                            }
                            continue;
                    } else if (pkgStatus != 1)
                            continue;

                    // The following is based on that the pkgStatus == 1, which mean,
                    // this package is available.

                    // Output only the highest versioned, highest ranked 
                    // package for each pkg.Name.
                    Package installablePkg = installableHash [pkg.Name] as Package;
                    if (installablePkg == null) {
                            installableHash [pkg.Name] = pkg;
                            continue;
                    }

                    // A score of 0 beats any positive score. Two zeros, or two equal positive
                    // scores, fall back to version, and otherwise the higher score wins. For
                    // example, kept 2 and new 0 means new replaces it whatever its version; kept 0
                    // and new 3 means kept stays; kept 1 and new 3 means new wins.
                    int existingPkgArchScore = ArchUtility.GetCompatability (DaemonProperties.Arch, 
                                               installablePkg.Arch);
                    if (packageArchScore == 0 && existingPkgArchScore == 0 ) {
                            if (pkg.CompareTo (installablePkg) > 0)
                                    installableHash [pkg.Name] = pkg;
                    } else {
                            if (packageArchScore == 0) {
                                    installableHash [pkg.Name] = pkg;	
                                    continue;
                            }

                            if (existingPkgArchScore != 0) {
                                    installableHash [pkg.Name] = 
                                            ((packageArchScore > existingPkgArchScore ||
                                              packageArchScore == existingPkgArchScore && pkg.CompareTo (installablePkg) > 0) ? pkg : installablePkg);
                            }
                    }
            } // foreach (IResolvable res in list)

            ArrayList retval = new ArrayList ();

            // For filters out those entries which have a status of 1
            // but are actually installed versions of some  package that 
            // we didn't have a compatible arch version of.
            foreach (Package pkg in installedHash.Values) {
                    if (installableHash [pkg.Name] != null)
                            installableHash.Remove (pkg.Name);
            }

            // Upgrades come first in the returned list, and GetLatestVersion relies on that when
            // it takes the first element.
            retval.AddRange (installedHash.Values);
            retval.AddRange (installableHash.Values);

            return retval;
        }

        public static ICollection FilterResolvables (IEnumerable list)
	{
	    // Keeps one resolvable per name and arch, the highest by the backend's version comparison;
	    // on equal versions the first one seen stays.
	    Hashtable table = new Hashtable ();
            Backend backend = Backend.Current;

	    foreach (IResolvable res in list) {
		string arch = ArchUtility.ToString (res.Arch);
                string resName = string.Format ("{0}.{1}", res.Name, arch);
		IResolvable currRes = table [resName] as IResolvable;

		if (currRes == null || backend.CompareVersion (res, currRes) > 0)
		    table [resName] = res;
	    }

	    return table.Values;
	}

	public static IEnumerable QueryLatest (IList query)
	{
	    // Whether the query names an arch changes how GetPackageStatus treats packages whose name
	    // is installed only in another arch.
	    return FilterPackagesForArch (packages.Query (query),
                                          ResolvableQuery.QuerySpecifiedArch (query));
	}

	public static Package QueryFile (string path)
	{
	    // A missing path returns null without consulting the backend.
	    if (! System.IO.File.Exists (path))
		return null;

	    return Backend.Current.QueryFile (path);
	}

	public static Package[] MountDirectory (Catalog catalog, string uri, bool recursive)
	{
	    // A missing directory returns null without consulting the backend.
	    if (! System.IO.Directory.Exists (uri))
		return null;

	    return Backend.Current.MountDirectory (catalog, uri, recursive);
	}

	public static string[] GetFileList (Package pkg)
	{
	    PackageFile[] files = Backend.Current.FileList (pkg);
	    // A null or empty file list is an error, so callers get either names or an exception.
	    if (files == null || files.Length < 1)
		throw new ZenException (GettextCatalog.GetString("File list not available."));
		
	    string[] names = new string[files.Length];
	    int i = 0;
            
	    foreach (PackageFile file in files)
		names[i++] = file.Name;

	    return names;
	}

	public static Package[] FindPackageForFile (string file)
	{
	    return Backend.Current.FindFile (file);
	}

	public static byte[] Dump ()
	{
	    return Backend.Current.Dump ();
	}
    }
    
}
