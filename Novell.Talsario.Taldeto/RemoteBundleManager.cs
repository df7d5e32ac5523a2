/*
 * Exposes the bundle manager to remote clients by turning live Bundle, Catalog, lock and log
 * objects into Public info structs, and turning infos back into live objects. Each BundleInfo or
 * CatalogInfo conversion records its object in a static table of weak references keyed by Id.
 * GetBundle and GetCatalog look objects up in that table, so a client can pass back only infos it
 * was given earlier whose objects are still alive. Prepare and Transact return RemoteProgress
 * wrappers so clients can follow the work remotely.
 */
using System;
using System.Collections;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	[RemoteServer(Location="IBundleManager", Mode=System.Runtime.Remoting.WellKnownObjectMode.Singleton)]
	public class RemoteBundleManager : MarshalByRefObject, Public.IBundleManager {

                public RemoteBundleManager ()
                {
                }
               
	
		/// <summary>
		/// Shared by every instance and caller. Bundles and catalogs share this one table, keyed by
		/// Id. Weak references keep the table from holding objects alive, so an info handed out
		/// earlier can outlive its object, and passing it back then fails.
		/// </summary>
		private static Hashtable refs = new Hashtable ();

		public Public.CatalogInfo MandatoryCatalog {
			get {
				// Reading this property also records the mandatory catalog in refs, so the
				// returned info can later be passed to GetCatalog.
				return GetCatalogInfo (BundleManager.MandatoryCatalog);
			}
		}

		public Public.CatalogInfo SystemCatalog {
			[Privilege("view")]
			get {	
				return GetCatalogInfo (BundleManager.SystemCatalog);
			}
		}

		public static Public.ResolverInfo GetResolverInfo (ResolverResult result)
                {
			Public.ResolverInfo info;
			// Both lists go through GetBundleInfo, so every bundle in the result is recorded and
			// can be mapped back by GetBundles.
			info.Installs = GetBundleInfo (result.Installs);
			info.Removals = GetBundleInfo (result.Removals);
			
			return info;
		}
		
		public static Bundle [] GetBundles (Public.BundleInfo [] infos)
                {
			ArrayList bundles = new ArrayList ();

			// Stops at the first info whose bundle is gone, because GetBundle throws; no partial
			// array is returned.
			foreach (Public.BundleInfo info in infos) {
				bundles.Add (GetBundle (info));
			}
			
			return (Bundle []) bundles.ToArray (typeof (Bundle));
		}
		
		public static Bundle GetBundle (Public.BundleInfo info)
                {
			// A Hashtable indexer returns null for a missing key, so an Id never handed out takes
			// the same path as one whose object was collected.
			WeakReference wr = refs[info.Id] as WeakReference;
			if (wr == null || !wr.IsAlive) {
				throw new Public.ZenException (GettextCatalog.GetString("Bundle '{0}' was destroyed."), info.Name);
			}

			return (Bundle) wr.Target;
		}

		public static Public.BundleInfo [] GetBundleInfo (Bundle [] bundles)
                {
			ArrayList bis = new ArrayList ();

			foreach (Bundle bundle in bundles) {
				refs[bundle.Id] = new WeakReference (bundle);
				bis.Add (GetBundleInfo (bundle));
			}

			return (Public.BundleInfo []) bis.ToArray (typeof (Public.BundleInfo));
		}

		public static Public.BundleInfo GetBundleInfo (Bundle bundle)
                {
			if (bundle == null) {
				// A null bundle becomes the Empty value and is not recorded.
				return Public.BundleInfo.Empty;
			}

			Public.BundleInfo info;
			info.Id = bundle.Id;
			info.Name = bundle.Name;
			info.DisplayName = bundle.DisplayName;
			info.Type = bundle.Type;
			info.Status = bundle.Status;
			info.IsInstalled = bundle.IsInstalled;
			info.Version = bundle.Version;
			info.IsPrepared = bundle.IsPrepared;
			info.Licenses = bundle.Licenses;
			info.Catalogs = GetCatalogInfo (bundle.Catalogs);
			info.Description = bundle.Description;
			// IsIdInstalled asks the system catalog about the same Id. It can differ from
			// bundle.IsInstalled, which is the state of this particular object.
			Bundle b = BundleManager.SystemCatalog.LookupBundleById (bundle.Id);
			if (b != null && b.IsInstalled) {
				info.IsIdInstalled = true;
			} else {
				info.IsIdInstalled = false;
			}


			// Recording happens on every conversion, so the newest object for an Id replaces an
			// earlier one.
			refs[bundle.Id] = new WeakReference (bundle);

			return info;
		}
		
		public static Public.CatalogInfo [] GetCatalogInfo (Catalog [] catalogs)
                {
			ArrayList cis = new ArrayList ();

			foreach (Catalog catalog in catalogs) {
				cis.Add (GetCatalogInfo (catalog));
			}

			return (Public.CatalogInfo []) cis.ToArray (typeof (Public.CatalogInfo));
		}

		public static Public.CatalogInfo GetCatalogInfo (Catalog catalog)
                {
			if (catalog == null) {
				// A null catalog becomes the Empty value and is not recorded.
				return Public.CatalogInfo.Empty;
			}
			
			Public.CatalogInfo info;
			info.Id = catalog.Id;
			info.Name = catalog.Name;
			info.DisplayName = catalog.DisplayName;
			// RemoteService throws ArgumentException on null, so a catalog without a service gets
			// a null Service instead.
			if (catalog.Service != null) {
				info.Service = new RemoteService (catalog.Service);
			} else {
				info.Service = null;
			}
			info.IsExplorable = catalog.IsExplorable;
			info.IsMandatory = catalog.IsMandatory;
			info.IsSubscribed = catalog.IsSubscribed;

			refs[catalog.Id] = new WeakReference (catalog);

			return info;
		}
		
		public static Catalog GetCatalog (Public.CatalogInfo catalog)
                {
			WeakReference wr = refs[catalog.Id] as WeakReference;

			if (wr == null || !wr.IsAlive) {
				throw new Public.ZenException (GettextCatalog.GetString("Catalog '{0}' was destroyed"), catalog.Name);
			}

			return (Catalog) wr.Target;
		}

		[Privilege("view")]
		public Public.BundleInfo [] GetUpgrades (Public.CatalogInfo info)
                {
			// The info must come from an earlier conversion; otherwise GetCatalog throws
			// ZenException before any upgrade lookup runs.
			return GetBundleInfo (BundleManager.GetUpgrades (GetCatalog (info)));
		}

		[Privilege("view")]
		public Public.BundleInfo [] GetUpgrades ()
                {
			return GetBundleInfo (BundleManager.GetUpgrades ());
		}
		
		[Privilege("view")]
		public Public.BundleInfo LookupBundle (string name)
                {
			return GetBundleInfo (BundleManager.LookupBundle (name));
		}
		
		[Privilege("view")]
		public Public.BundleInfo LookupBundle (string name, bool installed)
                {
			return GetBundleInfo (BundleManager.LookupBundle (name, installed));
		}

		[Privilege("view")]
		public Public.CatalogInfo LookupCatalog (string name)
                {
			return GetCatalogInfo (BundleManager.LookupCatalog (name));
		}

		[Privilege("view")]
		public Public.CatalogInfo [] GetPublicCatalogs ()
                {
			return GetCatalogInfo (BundleManager.GetPublicCatalogs ());
		}

		[Privilege("subscribe")]
		public void SubscribeCatalog (Public.CatalogInfo info, bool subscribed)
                {
			Catalog catalog = GetCatalog (info);
			// Changes the live catalog object in place; the caller gets nothing back.
			catalog.IsSubscribed = subscribed;
		}

		[Privilege("view")]
		public Public.BundleInfo [] GetPublicBundles (Public.CatalogInfo info)
                {
			Catalog catalog = GetCatalog (info);
			return GetBundleInfo (catalog.GetPublicBundles ());
		}

		[Privilege("view")]
		public Public.BundleInfo [] Query (IList query)
                {
			ArrayList bundles = new ArrayList ();

			// Both Query overloads convert each matching bundle, recording it so it can later be
			// passed back through GetBundle.
			foreach (Bundle bundle in BundleManager.Query (query)) {
				bundles.Add (GetBundleInfo (bundle));
			}
			
			return (Public.BundleInfo []) bundles.ToArray (typeof(Public.BundleInfo));
		}

		[Privilege("view")]
		public Public.BundleInfo [] Query (params object [] query)
                {
			ArrayList bundles = new ArrayList ();

			foreach (Bundle bundle in BundleManager.Query (query)) {
				bundles.Add (GetBundleInfo (bundle));
			}
			
			return (Public.BundleInfo []) bundles.ToArray (typeof(Public.BundleInfo));
		}

		public Public.ResolverInfo Resolve (Public.BundleInfo [] installs,
                                                    Public.BundleInfo [] removals)
                {
			// Both info arrays are mapped back to live bundles first, so one destroyed bundle
			// aborts the resolve with ZenException.
			return GetResolverInfo (BundleManager.Resolve (GetBundles (installs),
                                                                       GetBundles (removals)));
		}

		public Public.IProgress Prepare (Public.BundleInfo [] installs,
                                                             Public.BundleTransactionFlags flags)
                {
			// The Progress is wrapped so the client holds a remote reference it can poll.
			// RemoteProgress keeps its own lease alive until the work stops.
			return new RemoteProgress (BundleManager.Prepare (GetBundles (installs), flags));
		}

		public Public.IProgress Transact (Public.BundleInfo [] installs,
                                                          Public.BundleInfo [] removals,
                                                          Public.BundleTransactionFlags flags)
                {
			return new RemoteProgress (BundleManager.Transact (GetBundles (installs),
                                                                           GetBundles (removals),
                                                                           flags));
		}

		public override object InitializeLifetimeService ()
                {
                        // A null lease means this remoted singleton never expires.
                        return null;
                }

                public Public.BundleLogInfo [] BundleLogQuery (params object [] parts)
                {
                        return GetBundleLogInfo (Novell.Talsario.Taldeto.BundleLogQuery.Query (parts));
                }

                private Public.BundleLogInfo GetBundleLogInfo (BundleLogEntry entry)
                {
                        return new Public.BundleLogInfo () {
                                        Time = entry.Time,
                                        User = entry.User,
                                        Action = entry.Action,
                                        Name = entry.Name,
                                        Version = entry.Version
                                };
                }

                private Public.BundleLogInfo [] GetBundleLogInfo (BundleLogEntry [] entries)
                {
                        // The output keeps the input order and length, one info per entry.
                        Public.BundleLogInfo [] infos = new Public.BundleLogInfo [entries.Length];

                        for (int i = 0; i < entries.Length; ++i) {
                                infos [i] = GetBundleLogInfo (entries [i]);
                        }

                        return infos;
                }

		[Privilege ("lock")]
		public void AddLock (Public.BundleLockInfo info)
		{
			BundleLockManager.Add (new BundleLock (info.Name, info.Version, info.CatalogName));
		}

		[Privilege ("lock")]
		public void RemoveLock (Public.BundleLockInfo info)
		{
			// Removal builds a new BundleLock from the info rather than passing the instance that
			// AddLock stored.
			BundleLockManager.Remove (new BundleLock (info.Name, info.Version, info.CatalogName));
		}

		[Privilege ("view")]
		public Public.BundleLockInfo [] GetLocks ()
		{
			return GetBundleLockInfoArray (BundleLockManager.List ());
		}

		public static Public.BundleLockInfo [] GetBundleLockInfoArray (BundleLock [] locks)
		{
			ArrayList infos = new ArrayList ();

			foreach (BundleLock bundleLock in locks) {
				infos.Add (GetBundleLockInfo (bundleLock));
			}

			return (Public.BundleLockInfo []) infos.ToArray (typeof (Public.BundleLockInfo));
		}

		public static Public.BundleLockInfo GetBundleLockInfo (BundleLock bundleLock)
		{
			// A null lock becomes the Empty value.
			if (bundleLock == null) {
				return Public.BundleLockInfo.Empty;
			}

			return new Public.BundleLockInfo () {
					Name = bundleLock.Name,
					Version = bundleLock.Version,
					CatalogName = bundleLock.CatalogName
				};
		}


	}
}
