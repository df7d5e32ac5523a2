/*
 * The remoting contracts between the daemon and its clients. Clients get proxies for these
 * interfaces, while arguments and results such as the Info structs and ServiceType are
 * serializable and are copied by value. A call through one of these interfaces is authorized
 * against the [Privilege] of the server class's implementing method, which the auth sink finds
 * through the interface map. Privileges are therefore declared on implementations, not here, and
 * an implementation without one needs the default required privilege.
 */
using System;
using System.Collections;

namespace Novell.Talsario.Taldeto.Public
{
	// The interfaces below are what the daemon serves over remoting; each is published under
	// its own name as the object URI.

	public interface IProgress
	{
		string Name { get; }
		double Percent { get; }
		string Message { get; }
		Exception Exception { get; }
		ProgressStatus Status { get; }
		DateTime StartTime { get; }
		DateTime ExpectedTime { get; }
		TimeSpan RemainingTime { get; }
		bool IsStopped { get; }
		int ByteCount { get; }
		int BytesPerSecond { get; }
	}

	public interface IService
	{
		string Id { get; }
		string Uri { get; }
		string Name { get; }
		ServiceStatus Status { get; }
		ServiceType ServiceType { get; }
		IDictionary Properties { get; }
	}

	public interface IServiceManager
	{
		ServiceType[] ServiceTypes { get; }
		IService[] Services { get; }
		bool IsRefreshing { get; }

		IProgress Mount (ServiceType st, string uri, IDictionary properties);
		IProgress Mount (ServiceType st, string uri, IDictionary properties, bool ignoreFailure);
		IProgress Mount (string uri, IDictionary properties, bool ignoreFailure);
		void Unmount (IService service);
		void Unmount (string uri);
		IProgress Refresh ();
		IProgress Refresh (IService service);
		IProgress Register (IService service, string key);

		ServiceType LookupServiceType (string aliasOrName);
		IService LookupService (string uri);
		IService LookupService (int num);
		IService LookupServiceByName (string name);
	}

	public interface IShutdown
	{
		void Shutdown (bool force);
		void Restart (bool force);
		void Sleep (bool force);
		void DeviceShutdown (bool force);
		void DeviceRestart (bool force);
	}

	public interface ILifetimeManager
	{
		TimeSpan GetLifespan ();
		/// <summary>
		/// Takes MarshalByRefObject references, the kind of object the daemon hands out by
		/// reference, RemoteTransaction among them.
		/// </summary>
		void Renew (MarshalByRefObject[] objects);
	}

	public interface IModuleLoader
	{
		ModuleInfo[] Modules { get; }
		void Load ();
		void Load (string path);
	}

	public interface IPreferenceManager
	{
		PreferenceInfo[] List ();
		/// <summary>
		/// Values cross remoting typed as object, so each must be serializable or a
		/// MarshalByRefObject.
		/// </summary>
		object GetValue (string name);
		void SetValue (string name, object value);
	}

	public interface IScheduleManager
	{
		ScheduleInfo[] Schedules { get; }
	}

	public interface IDaemonHealth
	{
		/// <summary>
		/// Returns a DaemonInfo struct, a snapshot copied to the caller.
		/// </summary>
		DaemonInfo Ping ();
		void CleanCache ();
	}

	public interface IIdentity
	{
		string Name { get; }
		string Privs { get; set; }
	}

	public interface IIdentityManager
	{
		string[] Privileges { get; }
		IIdentity[] List ();
		IIdentity Lookup (string username);
		bool Update (IIdentity id);
		bool Remove (IIdentity id);
		void AddIdentity (string username, string password, string privs);
	}

	public interface IBundleManager
	{
		CatalogInfo MandatoryCatalog { get; }
		CatalogInfo SystemCatalog { get; }

		BundleInfo[] GetUpgrades (CatalogInfo info);
		BundleInfo[] GetUpgrades ();
		BundleInfo LookupBundle (string name);
		BundleInfo LookupBundle (string name, bool installed);
		CatalogInfo LookupCatalog (string name);
		CatalogInfo[] GetPublicCatalogs ();
		void SubscribeCatalog (CatalogInfo info, bool subscribed);
		BundleInfo[] GetPublicBundles (CatalogInfo info);
		BundleInfo[] Query (IList query);
		BundleInfo[] Query (params object[] query);

		ResolverInfo Resolve (BundleInfo[] installs, BundleInfo[] removals);
		IProgress Prepare (BundleInfo[] installs, BundleTransactionFlags flags);
		IProgress Transact (BundleInfo[] installs, BundleInfo[] removals, BundleTransactionFlags flags);
		BundleLogInfo[] BundleLogQuery (params object[] parts);

		void AddLock (BundleLockInfo info);
		void RemoveLock (BundleLockInfo info);
		BundleLockInfo[] GetLocks ();
	}
}
