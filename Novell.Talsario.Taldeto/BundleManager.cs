using System;
using System.IO;
using System.Collections;
using Thread = System.Threading.Thread;
using ThreadStart = System.Threading.ThreadStart;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using log4net;

// novell.talsario.taldeto.BundleManager

namespace Novell.Talsario.Taldeto {

	#region delegates and structs

	public struct BundleQueryResult {
		public Catalog Catalog;
		public Bundle Bundle;

		public BundleQueryResult (Catalog catalog, Bundle bundle) 
		{
			Catalog = catalog;
			Bundle = bundle;
		}
	}

	#endregion

	public class BundleManager {

		private static readonly ILog log = LogManager.GetLogger (typeof (BundleManager));
		private static readonly string SubscriptionsFile = "/var/lib/taldeto/subscriptions";

		// The list of catalogs we are subscribed to.  Stored as strings of
		// catalog list ids, and saved out to disk whenever it changes.  This
		// can be used to ensure a subscription when it becomes available, as
		// well.
		private static ArrayList catsubs;

		// A hashtable mapping the "type" attibute of a bundle to a particular
		// implementation of the abstract Bundle class.  For example, we want
		// to look up the .NET bundle handler for taldeto bundles.  Type is a
		// string, class is a Type.  This is not done using DNS or URNs
		// because there are no implementations outside of the core yet, so
		// in-process dispatching here is sufficient for our needs.
		static Hashtable bundleTypes = new Hashtable ();

		// The system catalog; contains a list of all installed bundles.
		static SystemCatalog system = SystemCatalog.Restore ();

		// Mandatory catalog: a catalog whose bundles are applied automatically.
		static Catalog mandatory;

		// A list of all the public catalogs available.
		static ArrayList catalogs = new ArrayList ();
		
		// Handlers for added and removed catalogs
		public static event CatalogHandler CatalogAdded;
		public static event CatalogHandler CatalogRemoved;

		// Flag for whether we are transacting; you can only transact one
		// transaction at once, so we need a flag indicating as such.
		static bool transacting = false;

		// A lock we use when we need to access transacting (this is, every
		// time that we access transacting).
		static object transactLock = new Object ();

		// The bundle query engine.
		static BundleQuery engine = new BundleQuery (typeof (Bundle));
		
		public static SystemCatalog SystemCatalog {
			get { return system; }
		}
		
		public static Catalog MandatoryCatalog {
			get { return mandatory; }
		}

		public static Catalog[] Catalogs {
			get { return (Catalog[]) catalogs.ToArray (typeof (Catalog)); }
		}

		static BundleManager () 
		{
			// Create the "mandatory" catalog: this is a catalog that will
			// never show up in searches but whose bundles should always be
			// applied.
			mandatory = new Catalog (
					GettextCatalog.GetString ("mandatory"), 
					GettextCatalog.GetString ("Mandatory Bundles"));
			mandatory.Id = "@mandatory";
			mandatory.IsMandatory = true;
			mandatory.IsSubscribed = true;
			
			// Now read the catalog subscriptions.  We need to mark the catalogs
			// as subscribed before we do anything with them.
			LoadSubscriptions ();
			
			// And add the catalog.  This will apply any bundles that need to be
			// applied.
			Add (mandatory);
			
			// Adding the system catalog hooks its bundles and events like any other catalog. It is
			// then taken out of the list, so searches, lookups and upgrades over catalogs skip it,
			// while its events stay hooked.
			Add (system);
			// We don't want to see the system catalog in catalogs, since we
			// have an accessor for it and it doesn't allow you to remove
			// bundles, etc.
			catalogs.Remove (system);
		}
		
		//////////////////////////////////
		// Verifying installed bundles	//
		//////////////////////////////////

		// Check to see if all the bundles are installed correctly.  We verify
		// this in-memory with our internal state.
		public static void Verify ()
		{
			log.Debug ("Verifying installed bundles...");
			
			foreach (Bundle bundle in system.Bundles) {
				bundle.Verify ();
			}
		}
		//////////////////////////////////
		// Bundle factory functions	//
		//////////////////////////////////
		//
		// These are functions used to create bundles of a certain type.  They
		// are used when setting up the current set of bundles and when
		// installing new bundles.

		// Register a Bundle implementation with the CreateBundle factory
		// method.
		public static void Register (Type bundleClass, string type)
		{
			// Registering a type that already exists replaces the earlier class for that type.
			bundleTypes [type] = bundleClass;
		}
		
		// Unregister a Bundle implementation.
		public static void Unregister (string type)
		{
			bundleTypes.Remove (type);
		}
		
		// CreateBundle is a static factory method for bundles; pass in a type
		// and it returns the appropriate implementation for that type.
		public static Bundle CreateBundle (string type)
		{
			object bundleClass = bundleTypes [type];
			// Unknown or unregistered types throw rather than return null. The class needs a
			// public parameterless constructor for Activator.
			if (bundleClass == null)
				throw new ZenException (GettextCatalog.GetString ("Don't know how to create bundle of type '{0}'."), type);
			Bundle bundle = (Bundle) Activator.CreateInstance ((Type) bundleClass);
			bundle.Type = type;
			return bundle;
			
		}
		
		///////////////////////////////////////
		// Getting information about bundles //
		///////////////////////////////////////
		
		// Return bundles in the current available bundle list that are 
		// upgrades.
		public static Bundle[] GetUpgrades (Catalog catalog)
		{
			ArrayList upgrades = new ArrayList ();

			foreach (Bundle current in system.Bundles) {
				Bundle newb = catalog.LookupBundleById (current.Id);
				// Only strictly newer versions count, so an equal version in the catalog is not an
				// upgrade.
				if (newb != null && newb.Version > current.Version) {
					upgrades.Add (newb);
				}
			}

			return (Bundle[]) upgrades.ToArray (typeof (Bundle));
		}

		// Same as above; but returns upgrades for all catalogs.
		public static Bundle[] GetUpgrades ()
		{
			ArrayList upgrades = new ArrayList ();
			
			foreach (Bundle current in system.Bundles) {
				// For each bundle we have installed, we need to find the 
				// largest version in our catalogs (just in case we just
				// subscribed multiple catalogs with the same bundles).
				Bundle newb = null;
				
				lock (catalogs) {
					foreach (Catalog catalog in catalogs) {
						Bundle tmp;
						tmp = catalog.LookupBundleById (current.Id);
						if (tmp != null && tmp.Version > current.Version) {
							if (newb == null || tmp.Version > newb.Version)
								newb = tmp;
						}
					}
				}
				
				if (newb != null) {
					upgrades.Add (newb);
				}
			}
			
			return (Bundle[]) upgrades.ToArray (typeof (Bundle));
		}


		// Lookup a bundle by name on both the installed bundle list and all
		// available catalogs.  Returns an available bundle if it can be found
		// in an available catalog, else an installed bundle if it is installed.
		public static Bundle LookupBundle (string name)
		{
			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					Bundle bundle = catalog.LookupBundle (name);
					// The first catalog that has the name wins, whether or not that bundle is
					// installed. The system catalog is checked only when no catalog has it.
					if (bundle != null)
						return bundle;
				}
			}
			
			return system.LookupBundle (name);
		}

		// Lookup a bundle by name on either the installed bundle catalog (if
		// installed == true) or on all the available catalogs (if installed
		// == false).
		public static Bundle LookupBundle (string name, bool installed)
		{
			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					Bundle bundle = catalog.LookupBundle (name);
					if (bundle != null && bundle.IsInstalled == installed) {
						return bundle;
					}
				}
			}

			// Installed bundles missing from every catalog are still found in the system catalog.
			// An uninstalled bundle must be in some catalog.
			if (installed)
				return system.LookupBundle (name);
			
			return null;
		}

		// Looks up a bundle based on its id and returns the latest version.
		public static Bundle LookupBundleById (string id, bool installed)
		{
			if (installed) {
				return system.LookupBundleById (id);
			} else {
				// If the first catalog lacks the id, latest becomes null and the next catalog's
				// hit replaces it. A null tmp never overwrites a found bundle because of the tmp
				// != null check. When several catalogs hold the id, the highest Version wins.
				Bundle latest = null;
				lock (catalogs) {
					foreach (Catalog catalog in catalogs) {
						Bundle tmp = catalog.LookupBundleById (id);
						// Equal versions keep the first catalog's bundle, so catalog order decides
						// ties.
						if (latest == null || 
							 (tmp != null && tmp.Version > latest.Version)) {
							latest = tmp;
						}
					}
				}

				return latest;
			}
		}

		// Look up a series of bundles by id, returning an array of bundles.
		// If any of the bundles were not found, this will throw an exception.
		public static Bundle[] LookupBundlesById (string[] ids, bool installed)
		{
			ArrayList list = new ArrayList ();

			foreach (string id in ids) {
				Bundle bundle = LookupBundleById (id, installed);
				
				// Fails on the first missing id, so the result either holds every id in order or
				// nothing.
				if (bundle == null)
					throw new ZenException (GettextCatalog.GetString ("No bundle with id '{0}' was found."), id);
				
				list.Add (bundle);
			}

			return (Bundle[]) list.ToArray (typeof (Bundle));
		}

		// Lookup a catalog by its id.
		public static Catalog LookupCatalogById (string id)
		{
			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					if (catalog.Id == id)
						return catalog;
				}
			}
			
			return null;
		}

		// Lookup a catalog by name.  Returns null if none is found.
		public static Catalog LookupCatalog (string name)
		{
			// The system catalog is kept out of catalogs, so it is matched by name here first.
			if (name == system.Name)
				return system;
			
			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					if (catalog.Name == name)
						return catalog;
				}
			}
			
			return null;
		}

		// Return catalogs that should be shown in a public list 
		// (GetCatalogs rpc, etc).
		public static Catalog[] GetPublicCatalogs ()
		{
			ArrayList list = new ArrayList ();

			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					// Don't show hidden catalogs
					if (!catalog.IsHidden) {
						// Don't show mandatory catalogs without any bundles
						if (!catalog.IsMandatory || catalog.Bundles.Length > 0)
							list.Add (catalog);
					}
				}
			}

			return (Catalog[]) list.ToArray (typeof (Catalog));
		}

		// Query all the catalogs registered, using the engine above, and
		// return an IEnumerable of the results.
		public static IEnumerable Query (IList query)
		{
			MultiEnumerable multis = new MultiEnumerable ();

			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					// The per-catalog results are gathered under the lock, but they are enumerated
					// after it is released.
					multis.Add (engine.Query (catalog.Bundles, query));
				}
			}

			return multis;
		}

		public static IEnumerable Query (params object[] query) 
		{
			MultiEnumerable multis = new MultiEnumerable ();

			lock (catalogs) {
				foreach (Catalog catalog in catalogs) {
					multis.Add (engine.Query (catalog.Bundles, query));
				}
			}

			return multis;
		}

		////////////////////////////////////////
		// Manipulating the list of catalogs	//
		////////////////////////////////////////

		// Add a catalog to the list.
		public static void Add (Catalog catalog)
		{
			lock (catalogs) {
				// The check and the later catalogs.Add use separate locks, so two concurrent Adds
				// of the same catalog could both pass this check.
				if (catalogs.Contains (catalog))
					return;
			}

			foreach (Bundle bundle in catalog.Bundles) {
				AddBundle (bundle);
			}

			// Must be set from the saved list before the Changed handler is hooked below, so
			// restoring the flag does not rewrite the subscriptions file.
			catalog.IsSubscribed = GetSubscribed (catalog);
			lock (catalogs) {
				catalogs.Add (catalog);
			}

			catalog.Changed += new EventHandler (OnCatalogChanged);
			catalog.BundleAdded += new BundleHandler (OnCatalogBundleAdded);
			catalog.BundleRemoved += new BundleHandler (OnCatalogBundleRemoved);

			// Raise the CatalogAdded event
			if (CatalogAdded != null)
				CatalogAdded (null, catalog);
		}

		// Remove a catalog from the list.
		public static void Remove (Catalog catalog)
		{
			lock (catalogs) {
				if (!catalogs.Contains (catalog))
					return;
			}

			// A new delegate of the same static method removes the handler added in Add, because
			// delegates compare by target and method.
			catalog.Changed -= new EventHandler (OnCatalogChanged);
			catalog.BundleAdded -= new BundleHandler (OnCatalogBundleAdded);
			catalog.BundleRemoved -= new BundleHandler (OnCatalogBundleRemoved);

			lock (catalogs) {
				catalogs.Remove (catalog);
			}

			// Raise the CatalogRemoved event
			if (CatalogRemoved != null)
				CatalogRemoved (null, catalog);

			// Clean up the catalog
			catalog.Dispose ();
		}

		//////////////////////////
		// Event handlers	//
		//////////////////////////
		
		// Called when a catalog subscription is changed.
		private static void OnCatalogChanged (object o, EventArgs args)
		{
			Catalog catalog = (Catalog) o;

			// It's a little hacky to do it this way - we should really have
			// notification of isSubscribed being changed, but we really can't
			// make the decision to subscribe (save the subscription list), so
			// we need to do this lookup here anyway.
			if (catalog.IsSubscribed && !catsubs.Contains (catalog.Id)) {
				catsubs.Add (catalog.Id);
				SaveSubscriptions ();
			} else if (!catalog.IsSubscribed && catsubs.Contains (catalog.Id)) {
				catsubs.Remove (catalog.Id);
				SaveSubscriptions ();
			}
		}

		// Add new bundles to the bundle cache.
		private static void OnCatalogBundleAdded (object o, Bundle bundle)
		{
			AddBundle (bundle);
		}

		// When a bundle is removed, we don't really need to do anything; 
		// we just need to unhook our call to OnBundleStatusChanged so we
		// don't see events from the removed bundle and include them in our
		// system catalog.
		private static void OnCatalogBundleRemoved (object o, Bundle bundle)
		{
			RemoveBundle (bundle);
		}

		///////////////////////////////////////////////////////////
		// Lots of boring bundle status change magic 		//
		///////////////////////////////////////////////////////////

		// Add a bundle in the catalog list to our bundle cache; update
		// its status if we already have an instance of it in the cache.
		// The main difference between this function and catalog.Add is
		// that this one will restore status, the above will not.
		private static void AddBundle (Bundle bundle)
		{
			// Matches on both id and version. A different version of an installed bundle therefore
			// starts as Unknown.
			Bundle b = system.LookupBundleById (bundle.Id, bundle.Version);

			// Yes, we do all this for a reason.  The bundle status is an
			// artifact of this bundle manager, not the individual catalog,
			// and so when bundles are added or removed we want them to change
			// statuses as they see which bundles are and are not installed.
			if (b != null) {
				bundle.Status = b.Status;
			} else {
				bundle.Status = BundleStatus.Unknown;
			}

			// Each bundle must be hooked only once, or status changes will be handled twice. Add
			// guards against re-adding a catalog, and RemoveBundle undoes the hook.
			bundle.StatusChanged += 
				new EventHandler (OnBundleStatusChanged);
		}

		// Remove a bundle from the StatusChanged notification list.
		private static void RemoveBundle (Bundle bundle)
		{
			bundle.StatusChanged -= 
				new EventHandler (OnBundleStatusChanged);
		}
		
		// Update the status of any bundles in the cache with this one as it
		// changes.  This is called when one bundle's status changes.
		private static void OnBundleStatusChanged (object o, EventArgs args)
		{
			Bundle bundle = (Bundle) o;

			bool cacheChanged = false;
			
			// Only Installed and Unknown change the system catalog. Other statuses are only copied
			// to the bundle's copies in the other catalogs.
			if (bundle.Status == BundleStatus.Installed) {
				system.Add (bundle);
				cacheChanged = true;
			} else if (bundle.Status == BundleStatus.Unknown) {
				Bundle tmp = system.LookupBundleById (bundle.Id, bundle.Version);
				if (tmp != null) {
					system.Remove (tmp);
					cacheChanged = true;
				}
			}

			// Save the cache, if needed
			if (cacheChanged)
				system.Save ();

			// Now sync the bundle with all the others
			foreach (Bundle b in Query()) {
				if (b.Equals (bundle)) {
					b.Status = bundle.Status;
				}
			}
		}
		
		////////////////////////////////////////////////
		// Utility functions for resolving removals	//
		////////////////////////////////////////////////
		
		// Helper function used in resolving bundles; checks if a list of bundles
		// has a bundle with id.
		private static bool HaveBundle (ArrayList bundles, string id)
		{
			foreach (Bundle b in bundles) {
				if (b.Id == id)
					return true;
			}
			
			return false;
		}
		///////////////////////////////////////////////////////////////
		// The depsy part of bundle manager; it resolve bundles.	//
		///////////////////////////////////////////////////////////////
		
		// Resolve a single removal of a bundle.  Calls itself recursively to
		// resolve removals far into the future; chain holds the bundles being
		// resolved, so a dependency cycle is not followed around again.
		private static Bundle[] ResolveRemoval (Bundle bundle, ArrayList chain)
		{
			ArrayList removals = new ArrayList ();
			removals.Add (bundle);
			chain.Add (bundle);
			
			foreach (Bundle b in system.Bundles) {
				foreach (BundleDependency depend in b.Dependencies) {
					if (depend.Id == bundle.Id && !HaveBundle (chain, b.Id)) {
						if (BundleLockManager.BundleIsLocked (b)) {
							throw new ZenException (
									GettextCatalog.GetString ("Bundle '{0}' (requires '{1}') is locked and can not be removed"),
									b, bundle);
						}
						
						// Bundles that require this one are put in front of it, so dependents are
						// removed before what they depend on. A dependent reached twice is listed
						// twice; ResolveRemovals keeps only its first place.
						removals.InsertRange (0, ResolveRemoval (b, chain));
					}
				}
			}
			
			chain.Remove (bundle);
			return (Bundle[]) removals.ToArray (typeof (Bundle));
		}
		
		// Resolve the dependencies for a set of removals.
		private static Bundle[] ResolveRemovals (Bundle[] removals)
		{
			ArrayList list = new ArrayList ();
			
			foreach (Bundle bundle in removals) {
				// Check ourselves.  If we are locked, then we can't get
				// removed.
				if (BundleLockManager.BundleIsLocked (bundle)) {
					throw new ZenException (
							GettextCatalog.GetString ("Bundle '{0}' is locked and can not be removed."),
							bundle);
				}
				
				// Chains are appended in request order, unlike ResolveInstalls, which prepends
				// them.
				list.AddRange (ResolveRemoval (bundle, new ArrayList ()));
			}
			
			return RemoveDuplicates (list);
		}
		
		// Resolve an install of a bundle (calls itself recursively to deal
		// with dependencies far into the future; chain holds the bundles
		// being resolved, so a dependency cycle is not followed around again).
		private static Bundle[] ResolveInstall (Bundle bundle, ArrayList chain)
		{
			// The bundle we are resolving is required itself
			ArrayList install = new ArrayList ();
			install.Add (bundle);
			chain.Add (bundle);
			
			// Resolve all the bundle's requirements; this is the part that is
			// called recursively until a bundle with no requirements is
			// found.
			foreach (BundleDependency depend in bundle.Dependencies) {
				// Check for a self-dependency, direct or through a cycle
				if (HaveBundle (chain, depend.Id)) {
					log.Info (string.Format ("Bundle '{0}' depends on itself.", bundle));
				} else if (system.LookupBundleById (depend.Id) != null && 
						!HaveBundle (install, depend.Id)) {
					// This requirement has already been met
					continue;	
				} else {
					// Try to find the bundle we depend on
					Bundle dependant = LookupBundleById (depend.Id, false);
					
					// If we couldn't find the bundle, we're done
					if (dependant == null) {
						throw new ZenException (
								GettextCatalog.GetString ("Bundle '{0}' requires bundle with id '{1}', which was not found."),
								bundle.Name, depend.Id);
					}
					
					if (BundleLockManager.BundleIsLocked (dependant)) {
						throw new ZenException (
								GettextCatalog.GetString ("Bundle '{0}' (required by '{1}') is locked and cat not be installed."),
								dependant, bundle);
					}
					
					// Ok, this is recursive so we get dependencies far into
					// the future.  :)
					install.InsertRange (0, ResolveInstall (dependant, chain));
				}
			}
			
			chain.Remove (bundle);
			return (Bundle[]) install.ToArray (typeof (Bundle));
		}
		
		// Resolve the dependencies of a set of installed bundles
		private static Bundle[] ResolveInstalls (Bundle[] installs)
		{
			ArrayList list = new ArrayList ();
			
			foreach (Bundle bundle in installs) {
				if (BundleLockManager.BundleIsLocked (bundle)) {
					throw new ZenException (
							GettextCatalog.GetString ("Bundle '{0}' is locked and can not be installed."),
							bundle);
				}
				
				// Each request's resolved chain is put in front of the chains already collected.
				// With requests A then B, the result is B's dependencies, B, A's dependencies, A.
				list.InsertRange (0, ResolveInstall (bundle, new ArrayList ()));
			}
			
			return RemoveDuplicates (list);
		}

		// A bundle reached by more than one request is transacted once, at its first place;
		// that place is still before the bundles it must precede.
		private static Bundle[] RemoveDuplicates (ArrayList list)
		{
			ArrayList result = new ArrayList ();
			
			foreach (Bundle bundle in list) {
				if (!result.Contains (bundle))
					result.Add (bundle);
			}
			
			return (Bundle[]) result.ToArray (typeof (Bundle));
		}

		// Resolve the installs and removals for a given set of install and
		// removals requests.  If there are conflicts somewhere in the mix,
		// this will throw an exception and call it a day.
		public static ResolverResult Resolve (Bundle[] reqInstalls, Bundle[] reqRemovals)
		{
 			foreach (Bundle bundle in reqInstalls) {
 				if (bundle.IsInstalled)
 					throw new ZenException (GettextCatalog.GetString ("'{0}' is already installed."), bundle.Name);
 			}
 			
 			foreach (Bundle bundle in reqRemovals) {
 				if (!bundle.IsInstalled)
 					throw new ZenException (GettextCatalog.GetString ("'{0}' is not installed."), bundle.Name);
 			}

			// Installs are resolved before removals. If both resolutions could throw, the install
			// error is the one reported.
			return new ResolverResult (ResolveInstalls (reqInstalls),
									ResolveRemovals (reqRemovals));
		}
		
		////////////////////////////////////////////////
		// Processing transactions and transactions 	//
		////////////////////////////////////////////////
		
		// Prepare a set of bundles for installation.  Basically this is a way
		// to front-load the package fetching so that the actual transaction
		// itself doesn't take so long.  (This is not meant to be called to
		// cache updates; it is instead expected to be used for things like
		// group updates, etc.)
		//
		// Returns a MultiProgress of all the prepare jobs which are occurring
		// asynchronously.
		public static Progress Prepare (Bundle[] installs, BundleTransactionFlags flags)
		{
			MultiProgress progress = new MultiProgress (GettextCatalog.GetString ("Preparing Bundles"));
			
			progress.Add ("prescripts", new Progress ("Prepare Scripts"));
			progress.Add ("postscripts", new Progress ("Postprepare Scripts"));
			progress.Add ("bundles", new MultiProgress ("Bundle Preparation"));
			progress.Start ();
			
			// This is subscribed after Start. The helper runs on a pool thread only from the next
			// line on, so the stop event cannot fire before this handler is attached.
			progress.Stopped += new ProgressUpdate (PrepareFinished);
			PrepareHelper prepare = new PrepareHelper (installs, flags, progress);
			prepare.Prepare ();

			return progress;
		}

		// Show some info when done
		private static void PrepareFinished (Progress progress)
		{
			if (progress.Status == ProgressStatus.Succeeded) {
				log.Info ("Successfully prepared bundles");
			} else {
				log.Info ("Bundle preparation failed: " + progress.GetError ());
			}
		}

		// Utility class that runs our prepare bits asychronously.
		class PrepareHelper
		{
			private Bundle[] bundles;
			private MultiProgress multi;
			private BundleTransactionFlags flags;
			private IPrincipal principal;
			
			public PrepareHelper (Bundle[] bundles, BundleTransactionFlags flags, MultiProgress multi)
			{
				this.bundles = bundles;
				this.flags = flags;
				this.multi = multi;
				this.principal = Thread.CurrentPrincipal;
			}
			
			public void Prepare ()
			{
				ZenThreadPool.SharedPool.RunThread (new ThreadStart (DoPrepare));
			}
			
			void DoPrepare ()
			{
				try {
					// Holds off shutdown while preparing, and the finally releases the hold even
					// when preparation throws.
					ShutdownManager.Block ();
					DoPrepareInternal ();
				} finally {
					ShutdownManager.Allow ();
				}
			}
			
			void DoPrepareInternal ()
			{
				// The pool thread does not carry the caller's principal, so the one captured in
				// the constructor is set here before any bundle work.
				Thread.CurrentPrincipal = principal;
				
				ArrayList list = new ArrayList ();
				
				foreach (Bundle bundle in bundles) {
					if (!bundle.IsPrepared)
						list.Add (bundle);
				}
				
				// With nothing left unprepared, the whole progress finishes at once and no scripts
				// run.
				if (list.Count == 0) {
					multi.Finish ();
					return;
				}
				
				// Run preprepare scripts
				Progress prescript = multi["prescripts"];
				try {
					foreach (Bundle bundle in list) {
						if (bundle.Status != BundleStatus.Succeeded) {
							log.InfoFormat ("Executing preprepare scripts for {0}", bundle);
							bundle.ExecuteScripts (BundleScriptType.PrePrepare);
						}
					}
					prescript.Finish ();
				} catch (Exception e) {
					prescript.Fail (e, e.Message);
					// A failing pre-prepare script stops everything, so no bundle is fetched.
					return;
				}

				// Fetch all the bundles 
				MultiProgress prepares = (MultiProgress) multi["bundles"];
				foreach (Bundle b in list) {
					try
					{
						// Any Prepare call that throws fails the whole group and stops adding.
						// Bundles already added are not started.
						prepares.Add (b.Prepare (flags));
					}
					catch (Exception e)
					{
						prepares.Fail (e, e.Message);
						return;
					}
				}
				
				// Wait for the bundles to be downloaded.
				prepares.Start ();
				// Blocks this pool thread until every download has stopped. Post-prepare scripts
				// run only after all of them have succeeded.
				prepares.WaitForStop ();
				
				if (prepares.Status != ProgressStatus.Succeeded)
					return;
				
				// Run postprepare scripts
				Progress postscript = multi["postscripts"];
				try {
					foreach (Bundle bundle in list) {
						if (bundle.Status != BundleStatus.Succeeded) {
							log.InfoFormat ("Executing postprepare scripts for {0}", bundle);
							bundle.ExecuteScripts (BundleScriptType.PostPrepare);
						}
					}
					postscript.Finish ();
				} catch (Exception e) {
					postscript.Fail (e, e.Message);
				}
			}
		}
		
		// Execute a set of bundle installations and removals.  Returns a
		// Progress object encaspulating the entire transaction.
		public static Progress Transact (Bundle[] installs, Bundle[] removals, BundleTransactionFlags flags)
		{
			// Test and set happen under one lock, so two callers cannot both start. The flag is
			// cleared in the catch below when Transact throws, else in TransactionFinished when
			// the transaction's progress stops.
			lock (transactLock) {
				if (transacting) {
					throw new ZenException (
							GettextCatalog.GetString ("Another transaction is already in progress"));
				}
		
				transacting = true;
			}

			Progress progress;
			
			try {
				// Check for locks on the bundles
				foreach (Bundle bundle in installs) {
					if (BundleLockManager.BundleIsLocked (bundle)) {
						throw new ZenException (
								GettextCatalog.GetString ("Bundle '{0}' is locked and can not be installed."), 
								bundle);
					}
				}
				
				foreach (Bundle bundle in removals) {
					if (BundleLockManager.BundleIsLocked (bundle)) {
						throw new ZenException (
								GettextCatalog.GetString ("Bundle '{0}' is locked and can not be removed."), 
								bundle);
					}
				}

				progress = TransactInternal (installs, removals, flags);
			} catch {
				lock (transactLock)  {
					transacting = false;
				}
				throw;
			}
			
			return progress;
		}

		public static Progress TransactInternal (Bundle[] installs, Bundle[] removals, BundleTransactionFlags flags)
		{
			log.Info ("Beginning bundle transaction");
				
			BundleTransaction transact = new BundleTransaction (system);
			transact.Flags = flags;
			// This is attached before Begin, so a transaction that stops at once still clears the
			// flag and logs.
			transact.TransactionProgress.Stopped += new ProgressUpdate (TransactionFinished);
				
			// Initiate removals
			foreach (Bundle bundle in removals)
				transact.AddRemoval (bundle);
				
			// Initiate installs
			foreach (Bundle bundle in installs)
				transact.AddInstall (bundle);
			
			// Start the transaction
			transact.Begin ();
			return transact.TransactionProgress;
		}

		// Print some info when the transaction is done
		private static void TransactionFinished (Progress progress)
		{
			if (progress.Status != ProgressStatus.Succeeded)
				log.Error ("Transaction failed: " + progress.GetError ());
			
			// Allow another transaction now
			lock (transactLock)  {
				transacting = false;
			}
		}

		///////////////////////////////////////////////////////
		// Subscribing to catalogs and loading out bundles 	//
		///////////////////////////////////////////////////////

		// Check if the given catalog is subscribed by checking the list of
		// catalogs read in at initialization-time.
		private static bool GetSubscribed (Catalog catalog)
		{
			// The mandatory catalog counts as subscribed even when its id is absent from the file.
			if (catalog == mandatory)
				return true;
			
			foreach (string id in catsubs) {
				if (id == catalog.Id)
					return true;
			}
			
			return false;
		}

		// Save catalog subscriptions to the preferences file
		private static void SaveSubscriptions ()
		{
			try {
				if(!Directory.Exists(Path.GetDirectoryName(SubscriptionsFile))){
					Directory.CreateDirectory(Path.GetDirectoryName(SubscriptionsFile));
				}

				// FileMode.Create truncates the file, so each save writes the full list.
				using (FileStream stream = File.Open (SubscriptionsFile,FileMode.Create)) 
				{
					BinaryFormatter formatter = new BinaryFormatter ();
					formatter.Serialize (stream, catsubs);
				}
			} catch (Exception e) {
				// A save that fails is only logged. The in-memory list stays changed and is lost
				// on restart.
				log.Info ("Failed to save catalog subscriptions: " + e);
			}
		}

		// Read in catalog subscriptions from the preference file
		private static void LoadSubscriptions ()
		{
			try {
				using (FileStream stream = File.Open (SubscriptionsFile, FileMode.Open)) {
					BinaryFormatter formatter = new BinaryFormatter ();
					formatter.Binder = new SubscriptionsBinder ();
					// If the file is missing, unreadable or holds an unexpected type, the catch
					// below leaves catsubs as an empty list. So catsubs is never null after this
					// method, and OnCatalogChanged and GetSubscribed rely on that.
					catsubs = (ArrayList) formatter.Deserialize (stream);
				}
			} catch (Exception) {
				catsubs = new ArrayList ();
			}
		}

		// Only lets the types that make up a subscription list be read back.
		class SubscriptionsBinder : SerializationBinder
		{
			/// <summary>
			/// Resolves only ArrayList, string and object[] by full name and ignores the assembly
			/// name. Any other type named in the stream throws, so LoadSubscriptions falls back to
			/// an empty subscription list. If catsubs is ever changed to hold another type, that
			/// type must be added here or saved subscriptions will silently be lost on the next
			/// start.
			/// </summary>
			public override Type BindToType (string assemblyName, string typeName)
			{
				if (typeName == typeof (ArrayList).FullName ||
				    typeName == typeof (string).FullName ||
				    typeName == typeof (object[]).FullName)
					return Type.GetType (typeName);

				throw new SerializationException ("Unexpected type in subscriptions file: " + typeName);
			}
		}

	}

}
