using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

using log4net;
using System.Xml;

namespace Novell.Talsario.Taldeto.Packaging
{
	[Serializable]
	public class PackageBundle : Bundle, IZenBundle
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(PackageBundle));

		/// <summary>
		/// Packages we have
		/// </summary>
		private ResolvableCatalog packages = new ResolvableCatalog();

		/// <summary>
		/// Used to remember which catalog some packages came from
		/// </summary>
		private Hashtable catalogPkgs = new Hashtable();

		/// <summary>
		/// Web cache to use
		/// </summary>
		private static WebCache cache = new WebCache();

		/// <summary>
		/// Target we are transacting on
		/// </summary>
		protected OSTarget target = OSTarget.Empty;

		/// <summary>
		/// Base URI we are getting bundles from
		/// </summary>
		protected string baseUri = null;

		/// <summary>
		/// Array of package names we need to lookup
		/// </summary>
		private string[] savedNames;

		/// <summary>
		/// Packages to install
		/// </summary>
		private ArrayList toInstall;

		/// <summary>
		/// Packages to upgrade
		/// </summary>
		private ArrayList toUpgrade;

		/// <summary>
		/// Packages to remove
		/// </summary>
		private ArrayList toRemove;

		/// <summary>
		/// Whether or not we have an open transaction
		/// </summary>
		private bool transacting = false;

		private static ResolvableCatalog allPackages = null;
		
		/// <summary>
		/// Create a new PackageBundle
		/// </summary>
		public PackageBundle() : base()
		{
		}

		/// <summary>
		/// Restore a serialized PackageBundle
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Serialization context</param>
		public PackageBundle(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Versions 1 and 2 stored only package names in savedNames and leave packages as the
			// empty catalog. Version 3 stores the full catalog. GetObjectData always writes
			// version 3.
			int version = info.GetInt32("rpm-bundle-storage-version");
			
			if (version == 1)
			{
				savedNames = (string[])info.GetValue("installed-names", typeof(string[]));
			}
			else if (version == 2)
			{
				savedNames = (string[])info.GetValue("all-names", typeof(string[]));
			}
			else if (version == 3)
			{
				packages = (ResolvableCatalog)info.GetValue("packages", typeof(ResolvableCatalog));
			}
			else
			{
				throw new ZenException(GettextCatalog.GetString("Unknown bundle storage version '{0}'"), version);
			}
		}

		static PackageBundle()
		{
			// The shared WebCache authenticates every bundle download with the device's own id and
			// secret.
			cache.User = PreferenceManager.GetDeviceID();
			cache.Password = PreferenceManager.GetSecret();
		}

		public OSTarget Target
		{
			get { return target; }
			set { target = value; }
		}

		public string BaseUri
		{
			get { return baseUri; }
			set { baseUri = value; }
		}

		/// <summary>
		/// Accessor to get the packages in this bundle, if this bundle is installed,
		/// it will get the packages from the system
		/// </summary>
		public ResolvableCatalog Packages
		{
			get
			{
				// Once installed, the list is built from the system's installed versions that
				// match members, excluding none. A member that is not installed is missing from
				// the result.
				if (IsInstalled)
				{
					return GetInstalledPackages();
				}
				else
				{
					return packages;
				}
			}
			set
			{
				if (IsInstalled)
				{
					// Replacing the members of an installed bundle is refused because Packages
					// would no longer describe what is on the system.
					throw new ZenException("Cannot replace packages in an already installed bundle");
				}

				packages = value;
			}
		}

		/// <summary>
		/// Fetch the file from a given URI
		/// </summary>
		/// <param name="file">Name of file to fetch</param>
		/// <returns>Progress of download</returns>
		public Progress FetchFile(string file)
		{
			return FetchFile(file, target.Name);
		}

		/// <summary>
		/// Fetch the file from a given URI for a given target
		/// </summary>
		/// <param name="file">Name of file to fetch</param>
		/// <param name="targetName">Target to fetch for</param>
		/// <returns>Progress of download</returns>
		public Progress FetchFile(string file, string targetName)
		{
			string uri = String.Format("{0}/getBundleFile/{1}/{2}/{3}/{4}", baseUri, id, version, targetName, file);

			return cache.DownloadAsync(uri);
		}
		
		private ResolvableCatalog GetInstalledPackages()
		{
			return GetInstalledPackages(false);
		}

		private ResolvableCatalog GetInstalledPackages(bool filterFreshen)
		{
			ArrayList pkgs = new ArrayList();

			// packages is never null unless a null was assigned or deserialized, so the savedNames
			// branch runs only in that case. The savedNames lookup takes the first installed
			// version of each name, whatever its version.
			if (packages != null)
			{
				foreach (ZenPackage zenp in packages)
				{
					if (filterFreshen && zenp.IsFreshen)
					{
						continue;
					}

					foreach (Package p in PackageManager.GetInstalledVersions(zenp.Name))
					{
						// Only installed versions equal to the bundle's own package count, so an
						// installed package of another version does not make the bundle look
						// installed.
						if (p.Equals(zenp))
						{
							pkgs.Add(p);
						}
					}
				}
			}
			else if (savedNames != null)
			{
				foreach (string name in savedNames)
				{
					Package[] installed = PackageManager.InstalledPackages.LookupPackagesByName(name);

					if (installed != null && installed.Length > 0)
					{
						pkgs.Add(installed[0]);
					}
				}
			}

			return new ResolvableCatalog((Package[])pkgs.ToArray(typeof(Package)));
		}

		/// <summary>
		/// Filter packages in the install array list that are already installed
		/// </summary>
		/// <param name="pkgs"></param>
		private void FilterInstalls(ArrayList pkgs)
		{
			// The loop walks a clone because items are removed from pkgs while iterating.
			foreach (ZenPackage zenp in ((ArrayList)pkgs.Clone()))
			{
				Package[] installed = PackageManager.InstalledPackages.LookupPackagesByName(zenp.Name);
				
				// If this is a freshen operation, and we have something newer, remove it
				if (zenp.IsFreshen)
				{
					bool foundNewer = false;
					foreach (Package p in installed)
					{
						// An installed package older than zenp makes the freshen worthwhile. If no
						// older copy is installed, whether the package is absent or newer, the
						// freshen entry is dropped.
						if (p.CompareTo(zenp) < 0)
						{
							foundNewer = true;
							break;
						}
					}
					
					if (!foundNewer)
					{
						pkgs.Remove(zenp);
						continue;
					}
				}
				
				foreach (Package p in installed)
				{
					if (p.Equals(zenp))
					{
						pkgs.Remove(zenp);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Filter packages in the removal list based on if they are
		/// part of another bundle installed.
		/// </summary>
		/// <param name="pkgs"></param>
		private void FilterRemovals(ArrayList pkgs)
		{
			foreach (Package p in ((ArrayList)pkgs.Clone()))
			{
				foreach (Bundle b in BundleManager.SystemCatalog.Bundles)
				{
					PackageBundle pkgBundle = b as PackageBundle;
					if (pkgBundle != null && pkgBundle.Id != Id)
					{
						foreach (Package zp in pkgBundle.Packages)
						{
							if (zp.Equals(p))
							{
								pkgs.Remove(p);
							}
						}
					}
				}
			}
		}

		public override Progress Prepare(BundleTransactionFlags flags)
		{
			Progress progress = new Progress(String.Format(GettextCatalog.GetString("Preparing '{0}'"), Name));
			PackageBundle installedBundle = (PackageBundle)BundleManager.SystemCatalog.LookupBundleById(Id);

			// Nothing is prepared when the bundle is already installed, or when it has no package
			// list and no installed version to diff against.
			if (IsInstalled || (Packages == null && installedBundle == null))
			{
				prepared = true;
				progress.Finish();
				return progress;
			}

			ArrayList resolverInstalls = new ArrayList(Packages);
			ArrayList resolverRemovals = new ArrayList();
			FilterInstalls(resolverInstalls);

			// If we have an existing bundle, find diff and mark it
			if (installedBundle != null && installedBundle.Packages != null)
			{
				foreach (Package p in installedBundle.Packages)
				{
					bool found = false;
					foreach (Package pNew in Packages)
					{
						// Packages are matched by name only, so a version change of a member is
						// not treated as a removal.
						if (pNew.Name == p.Name)
						{
							found = true;
							break;
						}
					}

					if (!found)
					{
						resolverRemovals.Add(p);
					}
				}
			}

			if (resolverInstalls.Count == 0 && resolverRemovals.Count == 0)
			{
				prepared = true;
				progress.Finish();
				return progress;
			}

			IResolvable[] installs = (IResolvable[])resolverInstalls.ToArray(typeof(IResolvable));
			IResolvable[] removals = (IResolvable[])resolverRemovals.ToArray(typeof(IResolvable));

			ResolverResult result = PackageManager.Resolve(installs, new IResolvable[0], removals);

			if (!result.IsSuccessful)
			{
				progress.Fail(result.FailureInfo);
				return progress;
			}

			// Without the Removals flag, the only removals allowed are the ones we asked for
			// ourselves, namely packages dropped from the installed bundle's older version. Any
			// removal the resolver adds beyond those fails the prepare.
			if (result.Removals.Length > 0 && (flags & BundleTransactionFlags.Removals) != BundleTransactionFlags.Removals)
			{
				foreach (Package p in result.Removals)
				{
					if (!resolverRemovals.Contains(p))
					{
						progress.Fail(GettextCatalog.GetString("Extra packages must be removed, but removals are not allowed"));
						return progress;
					}
				}
			}

			// Resolver removals that hit one of our own members are refused outright. This runs
			// whatever the Removals flag says, because a bundle cannot remove its own
			// packages.
			foreach (Package p in result.Removals)
			{
				foreach (Package ourP in packages)
				{
					if (ourP.Equals(p))
					{
						throw new ZenException("Package '{0}' must be removed, but it cannot as it is a member of bundle '{1}'", ourP, this);
					}
				}
			}

			toInstall = new ArrayList(result.Installs);
			toUpgrade = new ArrayList(result.Upgrades);
			toRemove = new ArrayList(result.Removals);

			// Removals are filtered after the member check above. This keeps packages still listed
			// by any other installed PackageBundle; the installed version of this bundle is not
			// counted.
			FilterRemovals(toRemove);

			MultiProgress multi = new MultiProgress("Preparing Bundle");

			foreach (ZenPackage zp in toInstall)
			{
				multi.Add(zp.Fetch(this));
			}

			multi.Start();
			// The handler is attached after Start, so a MultiProgress that stops at once may not
			// set prepared. When there is nothing to fetch, the returned progress comes from
			// MultiProgress alone.
			multi.Stopped += new ProgressUpdate(PrepareFinished);
			return multi;
		}

		private void PrepareFinished(Progress progress)
		{
			if (progress.Status != ProgressStatus.Succeeded)
			{
				log.Info(String.Format("Failed to prepare '{0}': {1}", Name, progress.GetError()));
			}
			else
			{
				prepared = true;
			}
		}

		public override void Install(Progress progress, BundleTransactionFlags flags)
		{
			try
			{
				transacting = true;
				Transact(progress, flags, true);
			}
			finally
			{
				transacting = false;
			}
		}

		public override void Remove(Progress progress, BundleTransactionFlags flags)
		{
			try
			{
				transacting = true;
				Transact(progress, flags, false);
			}
			finally
			{
				transacting = false;
			}
		}
		
		private void Transact(Progress progress, BundleTransactionFlags flags, bool installing)
		{
			// If we have nothing to do, don't bother with the transaction
			if ((installing && (toInstall == null && toRemove == null)) || (!installing && packages.Count == 0))
			{
				Status = installing ? BundleStatus.Installed : BundleStatus.Unknown;
				prepared = false;

				// Clear out our resolver results
				toInstall = null;
				toRemove = null;

				progress.Finish();
				OnTransacted();
				return;
			}

			if (!installing)
			{
				ResolvableCatalog installedPkgs = GetInstalledPackages(true);

				if (installedPkgs.Count == 0)
				{
					Status = BundleStatus.Unknown;
					progress.Finish();
					OnTransacted();
					return;
				}
				
				// Removal resolves against only the installed non-freshen members. The removals,
				// with whatever the resolver adds such as dependents, are run through
				// FilterRemovals, so members of another installed bundle stay.
				ResolverResult result = PackageManager.Resolve(new IResolvable[0], new IResolvable[0], installedPkgs.ToResolvables());

				if (!result.IsSuccessful)
				{
					progress.Fail(result.FailureInfo);
					return;
				}

				toInstall = new ArrayList();
				toUpgrade = new ArrayList();
				toRemove = new ArrayList(result.Removals);
				FilterRemovals(toRemove);
			}

			TransactionFlags zpmFlags = 0;
			if ((flags & BundleTransactionFlags.DownloadOnly) == BundleTransactionFlags.DownloadOnly)
			{
				zpmFlags |= TransactionFlags.DownloadOnly;
			}

			Transaction transaction = PackageManager.CreateTransaction((Package[])toInstall.ToArray(typeof(Package)), (Package[])toUpgrade.ToArray(typeof(Package)), (Package[])toRemove.ToArray(typeof(Package)), zpmFlags);

			transaction.Start();
			progress.Chain(transaction.TransactionProgress);
			progress.WaitForStop();

			// On failure, prepared and the resolver lists are kept, so the same prepared
			// transaction can be retried.
			if (progress.Status == ProgressStatus.Succeeded)
			{
				// A download-only transaction succeeds without changing Status, but it still
				// clears the prepared results, so a later install must prepare again.
				if ((flags & BundleTransactionFlags.DownloadOnly) == 0)
				{
					Status = installing ? BundleStatus.Installed : BundleStatus.Unknown;
				}

				OnTransacted();

				prepared = false;

				// Clear out our resolver results
				toInstall = null;
				toUpgrade = null;
				toRemove = null;
			}
		}
		
		public override void AddCatalog(Catalog catalog)
		{
			base.AddCatalog(catalog);

			ArrayList pkgs = new ArrayList();

			// Each catalog gets its own clones with Catalog set, and these replace packages. After
			// several AddCatalog calls, packages refers to the most recent catalog's copies.
			foreach (ZenPackage zp in Packages)
			{
				ZenPackage newZP = (ZenPackage)zp.Clone();

				newZP.Catalog = catalog;
				pkgs.Add(newZP);
			}

			ResolvableCatalog resolv = new ResolvableCatalog((Package[])pkgs.ToArray(typeof(Package)));
			
			catalogPkgs[catalog] = resolv;
			PackageManager.AddAvailablePackages(resolv);

			packages = resolv;
		}

		public override void RemoveCatalog(Catalog catalog)
		{
			base.RemoveCatalog(catalog);

			// Only the per-catalog set is withdrawn. packages still refers to the clones from the
			// last catalog added.
			ResolvableCatalog resolv = (ResolvableCatalog)catalogPkgs[catalog];
			if (resolv != null)
			{
				PackageManager.RemoveAvailablePackages(resolv);
				catalogPkgs.Remove(catalog);
			}	
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("rpm-bundle-storage-version", 3);
			info.AddValue("packages", packages);
		}

		private ZenPackage LookupPackageByBundleId(string id)
		{
			// allPackages is only set by ParseCommon and is cleared when that capability is
			// disposed. Calling this outside that window throws on a null catalog.
			foreach(ZenPackage pkg in allPackages)
			{
				if(pkg.BundleId == id)
					return pkg;
			}

			return null;
		}
		
		public virtual void SetPayload(XmlTextReader reader, string baseUri, OSTarget target)
		{
			this.baseUri = baseUri;
			this.target = target;

			ArrayList pkgs = new ArrayList();

			// Reading stops at the end of the payload element, so the reader is left just past it
			// for the caller. An empty payload element has no end tag to stop at, and no packages.
			bool empty = reader.IsEmptyElement;
			while (!empty && reader.Read())
			{
				string name = reader.LocalName;

				if (reader.NodeType == XmlNodeType.Element && name == "package-ref")
				{
					ZenPackage zpkg = LookupPackageByBundleId(reader["id"]);

					if (zpkg == null)
					{
						throw new ZenException(GettextCatalog.GetString("Package with id '{0}' was not found."), reader["id"]);
					}
					
					// Each bundle gets its own clone of the package from allPackages, so freshen
					// and install-type flags are not shared with other bundles that reference
					// the same id.
					zpkg = (ZenPackage)zpkg.Clone();
					zpkg.IsFreshen = reader["freshen"] == "1";
					zpkg.IsInstallOnly = reader["installType"] == "install";
					zpkg.AddBundle(this);
					pkgs.Add(zpkg);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && name == "payload")
				{
					break;
				}
			}

			packages = new ResolvableCatalog((Package[])pkgs.ToArray(typeof(Package)));
		}

		/// <summary>
		/// Use the package manager to determine if every package installed/uninstalled
		/// still matches presence on disk. Update the in-memory status with the info
		/// gleaned, and return it.
		/// </summary>
		public override BundleStatus Verify()
		{
			// No check is made during a transaction, because packages are changing and a partial
			// state would be reported as Incomplete.
			if (Status == BundleStatus.Unknown || transacting)
			{
				return Status;
			}

			ResolvableCatalog installedPkgs = GetInstalledPackages(true);

			// Freshen packages are counted neither among installed ones nor in the members
			// wanted, as a freshen member is installed only when an older copy was.
			int wanted = 0;
			foreach (ZenPackage zp in packages)
			{
				if (!zp.IsFreshen)
				{
					wanted++;
				}
			}

			if (installedPkgs.Count < wanted)
			{
				Status = BundleStatus.Incomplete;
			}
			else
			{
				Status = BundleStatus.Installed;
			}

			return Status;
		}

		public static void ParseCommon(BundleCapability cap, XmlTextReader reader, OSTarget target, string baseUri)
		{
			cap.Disposing += new EventHandler(OnCapabilityDisposed);
			allPackages = ZenPackage.FromXml(reader);
		}

		private static void OnCapabilityDisposed(object o, EventArgs args)
		{
			allPackages = null;
		}

		public static Bundle[] GetBundles(Package package)
		{
			ArrayList bundles = new ArrayList();

			return (Bundle[])bundles.ToArray(typeof(Bundle));
		}
	}
	
	/// <summary>
	/// Provides static methods for loading and saving
	/// the package locks file.
	/// </summary>
	public sealed class PackageLocks
	{
        private static string PACKAGE_LOCK_PATH = "/var/taldeto";
        private static string PACKAGE_LOCK_NAME = "package-locks.xml";

        public PackageLocks(){}

        /// <summary>
        /// Opens the package locks configuration file, if it exists.
        /// </summary>
        public static void Load() 
        {
			// Load only checks that the file can be opened. Any failure, such as the file being
			// missing, is silently ignored, and nothing is read.
			string path = Path.Combine(PACKAGE_LOCK_PATH, PACKAGE_LOCK_NAME);
        	Stream stream = null;
        	try
        	{	
        		//open the file..
        		stream = File.Open(path, FileMode.Open);
        	}
        	catch (Exception)
        	{
        		return;
        	}
        	
        	//close the file.
        	stream.Close();
        }
        
        /// <summary>
        /// Writes the package locks configuration file.
        /// </summary>
        public static void Save() 
        {
        	string path = Path.Combine(PACKAGE_LOCK_PATH, PACKAGE_LOCK_NAME);
        	// Create truncates an existing file, so none of its old bytes remain after the new
        	// content.
        	Stream stream = File.Open(path, FileMode.Create);
        	
        	XmlTextWriter writer = new XmlTextWriter(stream, null);
        	writer.WriteStartDocument();
        	writer.WriteStartElement("locks");
        	writer.WriteEndElement();
        	writer.WriteEndDocument();
        	
        	writer.Close();
        	stream.Close();
        }
	}
}
