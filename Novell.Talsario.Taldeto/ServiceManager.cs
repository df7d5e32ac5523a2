using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using log4net;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	public delegate void ServiceEventHandler (Service service);

	/// <summary>
	/// Keeps the registered service types and the mounted services. The mounted services (type
	/// name, URI, properties) are saved to /var/lib/taldeto/services and mounted again at start
	/// by MountExisting.
	/// </summary>
	public static class ServiceManager {

		private static readonly ILog log = LogManager.GetLogger (typeof (ServiceManager));
		private static readonly string ServicesFile = "/var/lib/taldeto/services";

		// Registered types in registration order; also the lock for classes.
		static ArrayList types = new ArrayList ();
		// Type name -> service class.
		static Hashtable classes = new Hashtable ();

		// Mounted services; also the lock for pending, orphans and unloaded.
		static ArrayList services = new ArrayList ();
		// Services whose mount has not stopped yet -> their ignoreFailure flag.
		static Hashtable pending = new Hashtable ();
		// Saved entries whose type is not registered (its module is not loaded); they are
		// written back by every save.
		static ArrayList orphans = new ArrayList ();
		// Set by UnloadServices; afterwards nothing is added or saved.
		static bool unloaded = false;

		// Refresh progresses that have not stopped yet.
		static ArrayList refreshes = new ArrayList ();
		/// <summary>
		/// The last progress made by Refresh(); a new one is only made once this has stopped.
		/// </summary>
		static MultiProgress refreshAll;
		static object refreshLock = new object ();
		/// <summary>
		/// Save takes this before the services lock, so Save must not be called while services is
		/// held.
		/// </summary>
		static object saveLock = new object ();

		public static event ServiceEventHandler ServiceRemoved;

		public static Public.ServiceType [] ServiceTypes {
			get {
				// Callers get a copy they can iterate without holding the lock.
				lock (types)
					return (Public.ServiceType []) types.ToArray (typeof (Public.ServiceType));
			}
		}

		public static Service [] Services {
			get {
				lock (services)
					return (Service []) services.ToArray (typeof (Service));
			}
		}

		public static bool IsRefreshing {
			get {
				lock (refreshes)
					return refreshes.Count > 0;
			}
		}

		/// <summary>
		/// A second registration under the same type name replaces the first.
		/// </summary>
		public static void RegisterService (Public.ServiceType type, Type serviceClass)
		{
			// Checked first, so every class in the table can be cast to Service after Activator
			// creates it.
			if (!serviceClass.IsSubclassOf (typeof (Service)))
				throw new ArgumentException (String.Format ("{0} is not a Service", serviceClass));

			lock (types) {
				// FindType takes the types lock again; Monitor locks are reentrant, so this does
				// not deadlock.
				Public.ServiceType old = FindType (type.Name);
				if (old != null)
					types.Remove (old);

				types.Add (type);
				// The indexer overwrites, so the old class needs no separate removal.
				classes [type.Name] = serviceClass;
			}
		}

		/// <summary>
		/// Matches the type's Name or DisplayName, ignoring case.
		/// </summary>
		public static Public.ServiceType LookupServiceType (string aliasOrName)
		{
			lock (types) {
				foreach (Public.ServiceType type in types) {
					// Each type is tested on both names before the next type, so a type's
					// DisplayName can win over a later type's exact Name.
					if (String.Compare (type.Name, aliasOrName, true) == 0 ||
					    String.Compare (type.DisplayName, aliasOrName, true) == 0)
						return type;
				}
			}

			return null;
		}

		private static Public.ServiceType FindType (string name)
		{
			lock (types) {
				foreach (Public.ServiceType type in types) {
					if (type.Name == name)
						return type;
				}
			}

			return null;
		}

		public static Progress Mount (Public.ServiceType st, string uri, IDictionary properties)
		{
			return Mount (st, uri, properties, false);
		}

		/// <summary>
		/// The service joins the list when its mount progress stops. On failure it is disposed,
		/// unless ignoreFailure: then it is kept (status Failed) and saved, so that a refresh or
		/// the next start tries it again.
		/// </summary>
		public static Progress Mount (Public.ServiceType st, string uri, IDictionary properties, bool ignoreFailure)
		{
			if (st == null)
				throw new ArgumentNullException ("st");

			Type serviceClass;
			string name = st.Name;

			// The type and its class are read under one lock, so a concurrent registration cannot
			// pair them wrongly.
			lock (types) {
				// st may be a copy sent by a remote client; the registered one is used.
				st = FindType (name);
				serviceClass = classes [name] as Type;
			}

			if (st == null || serviceClass == null)
				throw new Public.ZenException (GettextCatalog.GetString ("Unknown service type '{0}'"), name);

			return Mount ((Service) Activator.CreateInstance (serviceClass), st, uri, properties, ignoreFailure);
		}

		/// <summary>
		/// Mounts with the first registered type (in registration order) whose CanMount accepts
		/// the URI.
		/// </summary>
		public static Progress Mount (string uri, IDictionary properties, bool ignoreFailure)
		{
			// ServiceTypes is a copy, so CanMount runs without the types lock held.
			foreach (Public.ServiceType st in ServiceTypes) {
				Type serviceClass;
				lock (types)
					serviceClass = (Type) classes [st.Name];

				// A probe that does not match was never mounted and holds nothing, so it is
				// dropped without Dispose.
				Service service = (Service) Activator.CreateInstance (serviceClass);
				bool canMount;

				try {
					canMount = service.CanMount (uri);
				} catch (Exception e) {
					log.Debug (String.Format ("Service type '{0}' cannot check '{1}': {2}", st.Name, uri, e.Message));
					canMount = false;
				}

				if (canMount)
					return Mount (service, st, uri, properties, ignoreFailure);
			}

			throw new Public.ZenException (GettextCatalog.GetString ("No service type can mount '{0}'"), uri);
		}

		private static Progress Mount (Service service, Public.ServiceType st, string uri,
					       IDictionary properties, bool ignoreFailure)
		{
			// The uniqueness check and the pending entry are made under one lock, so two
			// concurrent mounts of a unique type cannot both pass.
			lock (services) {
				if (st.IsUnique) {
					foreach (Service s in services) {
						if (st.Equals (s.ServiceType))
							throw new Public.ZenException (GettextCatalog.GetString ("A service of type '{0}' is already mounted"), st.DisplayName);
					}

					foreach (Service s in pending.Keys) {
						if (st.Equals (s.ServiceType))
							throw new Public.ZenException (GettextCatalog.GetString ("A service of type '{0}' is already being mounted"), st.DisplayName);
					}
				}

				// Entered before service.Mount runs, so a concurrent unique check sees it and Save
				// can include it when ignoreFailure is set.
				pending [service] = ignoreFailure;
			}

			// Services always receive a dictionary, never null.
			if (properties == null)
				properties = new Hashtable ();

			Progress progress;

			try {
				// The services set their type and URI before returning.
				progress = service.Mount (st, uri, properties);
			} catch (Exception) {
				// The entry is removed before Dispose, so no save writes a service whose Mount
				// threw.
				lock (services)
					pending.Remove (service);

				service.Dispose ();
				throw;
			}

			log.Info (String.Format ("Mounting service '{0}' of type '{1}'", uri, st.Name));

			// Added outside any lock: a stopped progress calls the handler at once.
			progress.Stopped += delegate (Progress p) {
				MountStopped (service, p, ignoreFailure);
			};

			return progress;
		}

		private static void MountStopped (Service service, Progress progress, bool ignoreFailure)
		{
			bool succeeded = progress.Status == Public.ProgressStatus.Succeeded;
			bool keep;

			lock (services) {
				pending.Remove (service);
				// After UnloadServices nothing is kept: the service is disposed rather than added
				// to the list that was just emptied.
				keep = (succeeded || ignoreFailure) && !unloaded;

				if (keep) {
					service.Status = succeeded ? Public.ServiceStatus.Mounted : Public.ServiceStatus.Failed;
					services.Add (service);
				}
			}

			if (succeeded)
				log.Info (String.Format ("Mounted service '{0}'", service.Uri));
			else
				log.Warn (String.Format ("Failed to mount service '{0}'{1}: {2}", service.Uri,
							 ignoreFailure ? " (kept)" : "", progress.GetError ()));

			// Save is called outside the services lock, as the lock order in Save requires.
			if (keep)
				Save ();
			else
				service.Dispose ();
		}

		/// <summary>
		/// Removes and disposes the service, raises ServiceRemoved and saves. A service that is
		/// not mounted is ignored.
		/// </summary>
		public static void Unmount (Service service)
		{
			lock (services) {
				// A second Unmount of the same service returns here, so Dispose and ServiceRemoved
				// run only once.
				if (!services.Contains (service))
					return;

				services.Remove (service);
			}

			log.Info (String.Format ("Unmounting service '{0}'", service.Uri));

			// Dispose and handler failures are only logged, so the save still runs.
			try {
				service.Dispose ();
			} catch (Exception e) {
				log.Info (String.Format ("Failed to dispose service '{0}': {1}", service.Uri, e));
			}

			try {
				if (ServiceRemoved != null)
					ServiceRemoved (service);
			} catch (Exception e) {
				log.Info (String.Format ("Unhandled exception in 'ServiceRemoved' handler: {0}", e));
			}

			Save ();
		}

		public static void Unmount (string uri)
		{
			Service service = LookupService (uri);

			if (service == null)
				throw new Public.ZenException (GettextCatalog.GetString ("No service is mounted at '{0}'"), uri);

			Unmount (service);
		}

		/// <summary>
		/// Refreshes all services under one progress. While it runs, a second call returns the
		/// same progress.
		/// </summary>
		public static Progress Refresh ()
		{
			lock (refreshLock) {
				// refreshAll is read and set under refreshLock, so concurrent calls share one
				// progress.
				if (refreshAll != null && !refreshAll.IsStopped)
					return refreshAll;

				MultiProgress progress = new MultiProgress (GettextCatalog.GetString ("Refreshing services"));
				// A failing service must not abort the refreshes of the others.
				progress.KillChildren = false;

				// Services is a copy; services mounted after this point are not refreshed by this
				// progress.
				foreach (Service service in Services) {
					try {
						progress.Add (Refresh (service));
					} catch (Exception e) {
						log.Info (String.Format ("Failed to refresh service '{0}': {1}", service.Uri, e));
					}
				}

				refreshAll = progress;
				// Started only after all children are added.
				progress.Start ();
				return progress;
			}
		}

		/// <summary>
		/// IsRefreshing stays true until the returned progress stops. A successful refresh marks
		/// the service Mounted and saves (its properties may have changed), a failed one marks it
		/// Failed.
		/// </summary>
		public static Progress Refresh (Service service)
		{
			// If Refresh throws, nothing is added to refreshes, so IsRefreshing is not affected.
			Progress progress = service.Refresh ();

			// Added before the handler is attached. A progress that has already stopped runs the
			// handler at once and removes itself; in the reverse order it would stay in refreshes
			// for good.
			lock (refreshes)
				refreshes.Add (progress);

			// Added outside the lock: a stopped progress calls the handler at once.
			progress.Stopped += delegate (Progress p) {
				lock (refreshes)
					refreshes.Remove (p);

				if (p.Status == Public.ProgressStatus.Succeeded) {
					service.Status = Public.ServiceStatus.Mounted;
					Save ();
				} else {
					service.Status = Public.ServiceStatus.Failed;
					log.Info (String.Format ("Failed to refresh service '{0}': {1}", service.Uri, p.GetError ()));
				}
			};

			return progress;
		}

		/// <summary>
		/// Registers the service again with a new key; saves on success.
		/// </summary>
		public static Progress Register (Service service, string key)
		{
			IRegisterable registerable = service as IRegisterable;

			if (registerable == null)
				throw new Public.ZenException (GettextCatalog.GetString ("Service '{0}' does not support registration"), service.Name);

			// On failure nothing is saved, so the file keeps the previous state.
			Progress progress = registerable.Register (key);

			progress.Stopped += delegate (Progress p) {
				if (p.Status == Public.ProgressStatus.Succeeded)
					Save ();
			};

			return progress;
		}

		/// <summary>
		/// A trailing "/" is ignored, as MountService adds one to the URI it was given.
		/// </summary>
		public static Service LookupService (string uri)
		{
			if (uri == null)
				return null;

			lock (services) {
				foreach (Service service in services) {
					// Services without a URI never match. Both sides are trimmed, so "x" and "x/"
					// match each other.
					if (service.Uri != null && service.Uri.TrimEnd ('/') == uri.TrimEnd ('/'))
						return service;
				}
			}

			return null;
		}

		/// <summary>
		/// num counts from 1 in the order of Services, as lists are numbered for users; null
		/// when out of range.
		/// </summary>
		public static Service LookupService (int num)
		{
			lock (services) {
				// With 3 services, num 1 gives index 0, while 0 and 4 give null.
				if (num < 1 || num > services.Count)
					return null;

				return (Service) services [num - 1];
			}
		}

		public static Service LookupServiceByName (string name)
		{
			lock (services) {
				foreach (Service service in services) {
					// Names are not unique here; the first match in list order wins.
					if (service.Name == name)
						return service;
				}
			}

			return null;
		}

		/// <summary>
		/// Mounts the saved services again with ignoreFailure. Returns null when nothing is
		/// saved; otherwise a progress that stops when every mount has stopped.
		/// </summary>
		public static Progress MountExisting ()
		{
			ArrayList saved = Load ();

			if (saved == null || saved.Count == 0)
				return null;

			MultiProgress progress = new MultiProgress (GettextCatalog.GetString ("Mounting services"));

			foreach (object o in saved) {
				Hashtable entry = o as Hashtable;
				// Entries that are not Hashtables are not kept as orphans, so the next save drops
				// them.
				if (entry == null)
					continue;

				string typeName = entry ["type"] as string;
				string uri = entry ["uri"] as string;
				Public.ServiceType st = FindType (typeName);

				// The entry is kept as an orphan, so it is written back unchanged and tried again
				// at a later start.
				if (st == null) {
					log.Warn (String.Format ("Not mounting service '{0}': service type '{1}' is not registered", uri, typeName));
					lock (services)
						orphans.Add (entry);
					continue;
				}

				try {
					// Mounted with ignoreFailure, so a failed saved service stays in the list and
					// in the file.
					Progress mount = Mount (st, uri, entry ["properties"] as IDictionary, true);

					// Failures are kept and logged, so each child only marks that its mount
					// stopped; a failed mount does not stop the whole progress early.
					Progress child = new Progress (mount.Name);
					progress.Add (child);
					mount.Stopped += delegate (Progress p) {
						child.Finish ();
					};
				} catch (Exception e) {
					// An entry whose Mount throws is neither pending nor an orphan, so the next
					// save drops it.
					log.Warn (String.Format ("Failed to mount service '{0}': {1}", uri, e.Message), e);
				}
			}

			progress.Start ();
			return progress;
		}

		/// <summary>
		/// Disposes all services at shutdown. The saved list is not touched, so the services are
		/// mounted again at the next start.
		/// </summary>
		public static void UnloadServices ()
		{
			Service [] list;

			lock (services) {
				// Set under the lock that MountStopped and Save also check, so a mount still in
				// flight is neither added nor saved afterwards.
				unloaded = true;
				list = (Service []) services.ToArray (typeof (Service));
				// Cleared before disposing, so lookups no longer return services that are being
				// disposed.
				services.Clear ();
			}

			foreach (Service service in list) {
				try {
					service.Dispose ();
				} catch (Exception e) {
					log.Info (String.Format ("Failed to unload service '{0}': {1}", service.Uri, e));
				}
			}
		}

		/// <summary>
		/// Writes the mounted services, the pending mounts that will be kept anyway, and the
		/// orphans, as a BinaryFormatter ArrayList of Hashtables (type, uri, properties).
		/// </summary>
		private static void Save ()
		{
			lock (saveLock) {
				ArrayList saved = new ArrayList ();

				lock (services) {
					// After shutdown the file keeps the list from before UnloadServices.
					if (unloaded)
						return;

					foreach (Service service in services)
						AddEntry (saved, service);

					// Pending mounts with ignoreFailure are kept whatever happens, so they are
					// saved already; the others only once they succeed.
					foreach (DictionaryEntry d in pending) {
						if ((bool) d.Value)
							AddEntry (saved, (Service) d.Key);
					}

					saved.AddRange (orphans);
				}

				try {
					// Serialized first, so a value that cannot be serialized leaves the old file.
					MemoryStream buffer = new MemoryStream ();
					BinaryFormatter formatter = new BinaryFormatter ();
					formatter.Serialize (buffer, saved);

					if (!Directory.Exists (Path.GetDirectoryName (ServicesFile)))
						Directory.CreateDirectory (Path.GetDirectoryName (ServicesFile));

					// FileMode.Create truncates an existing file before the buffer is written.
					using (FileStream stream = File.Open (ServicesFile, FileMode.Create))
						buffer.WriteTo (stream);
				} catch (Exception e) {
					log.Info ("Failed to save services: " + e);
				}
			}
		}

		private static void AddEntry (ArrayList saved, Service service)
		{
			// Not set yet while the service's Mount has not returned.
			if (service.ServiceType == null || service.Uri == null)
				return;

			Hashtable entry = new Hashtable ();
			entry ["type"] = service.ServiceType.Name;
			entry ["uri"] = service.Uri;
			// A copy taken under the services lock, so serializing after the lock is released does
			// not use the service's own table.
			entry ["properties"] = service.Properties == null ? new Hashtable () : new Hashtable (service.Properties);
			saved.Add (entry);
		}

		private static ArrayList Load ()
		{
			// No file means nothing is saved, and MountExisting then returns null.
			if (!File.Exists (ServicesFile))
				return null;

			try {
				using (FileStream stream = File.Open (ServicesFile, FileMode.Open)) {
					BinaryFormatter formatter = new BinaryFormatter ();
					return (ArrayList) formatter.Deserialize (stream);
				}
			} catch (Exception e) {
				log.Error ("Failed to load services: " + e.Message, e);
				return null;
			}
		}
	}

	[RemoteServer(Location="IServiceManager", Mode=System.Runtime.Remoting.WellKnownObjectMode.Singleton)]
	internal class RemoteServiceManager : MarshalByRefObject, Public.IServiceManager {

                public RemoteServiceManager ()
                {
                }
	
		public Public.ServiceType [] ServiceTypes {
			[Privilege("view")]
			get {return ServiceManager.ServiceTypes;}
		}

		public Public.IService [] Services {
			[Privilege("view")]
			get {
				ArrayList services = new ArrayList ();

				foreach (Service service in ServiceManager.Services) {
					// Each call makes new wrappers around the same Service objects.
					services.Add (new RemoteService (service));
				}

				return (Public.IService []) services.ToArray (typeof (Public.IService));
			}
		}

		public bool IsRefreshing {
			[Privilege("view")]
			get {return ServiceManager.IsRefreshing;}
		}

		public Public.IProgress Mount (Public.ServiceType st, string uri, IDictionary properties)
                {
			return new RemoteProgress (ServiceManager.Mount (st, uri, properties));
		}

		public Public.IProgress Mount (Public.ServiceType st, string uri, IDictionary properties, bool ignoreFailure)
                {
			return new RemoteProgress (ServiceManager.Mount (st, uri, properties, ignoreFailure));
		}

		public Public.IProgress Mount (string uri, IDictionary properties, bool ignoreFailure)
                {
			return new RemoteProgress (ServiceManager.Mount (uri, properties, ignoreFailure));
		}

		public void Unmount (Public.IService service)
                {
			// Only RemoteService instances are accepted; any other IService implementation throws
			// InvalidCastException here.
			ServiceManager.Unmount (((RemoteService) service).Service);
		}

		public void Unmount (string uri)
                {
			ServiceManager.Unmount (uri);
		}

		[Privilege("refresh")]
		public Public.IProgress Refresh ()
                {
			return new RemoteProgress (ServiceManager.Refresh ());
		}

		[Privilege("refresh")]
		public Public.IProgress Refresh (Public.IService service)
                {
			return new RemoteProgress (ServiceManager.Refresh (((RemoteService) service).Service));
		}

		public Public.IProgress Register (Public.IService service, string key)
                {
			return new RemoteProgress (ServiceManager.Register (((RemoteService) service).Service, key));
		}

		[Privilege("view")]
		public Public.ServiceType LookupServiceType (string aliasOrName)
                {
			return ServiceManager.LookupServiceType (aliasOrName);
		}

		[Privilege("view")]
		public Public.IService LookupService (string uri)
                {
			Service service = ServiceManager.LookupService (uri);

			if (service == null) {
				return null;
			} 

			return new RemoteService (service);
		}

		[Privilege("view")]
		public Public.IService LookupService (int num)
                {
			Service service = ServiceManager.LookupService (num);

			if (service == null) {
				return null;
			} 

			return new RemoteService (service);
		}

		[Privilege("view")]
		public Public.IService LookupServiceByName (string name)
                {
			Service service = ServiceManager.LookupServiceByName (name);

			if (service == null) {
				return null;
			}

			return new RemoteService (service);

		}

		/// <summary>
		/// A null lease keeps this singleton alive for the life of the process.
		/// </summary>
		public override object InitializeLifetimeService ()
                {
                        return null;
                }
	}

	internal class RemoteService : MarshalByRefObject, Public.IService {
		private Service service;

		public RemoteService (Service service)
                {
			// Rejected here, so every getter can use service without a null check.
			if (service == null) {
				throw new ArgumentException ("service cannot be null");
			}

			this.service = service;
		}

		public Service Service {
			[Privilege("view")]
			get {return service;}
		}

		public string Id {
			[Privilege("view")]
			get {return service.Id;}
		}

		public string Uri {
			[Privilege("view")]
			get {return service.Uri;}
		}
		public string Name {
			[Privilege("view")]
			get {return service.Name;}
		}
		public Public.ServiceStatus Status {
			[Privilege("view")]
			get {return service.Status;}
		}
		public Public.ServiceType ServiceType {
			
			[Privilege("view")]
			get {return service.ServiceType;}
		}
		public IDictionary Properties {
			
			[Privilege("view")]
			get {return service.Properties;}
		}
	}
}
