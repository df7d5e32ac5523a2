using System;
using System.Collections;

namespace Novell.Talsario.Taldeto {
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

		public override object InitializeLifetimeService ()
                {
                        return null;
                }
	}

	internal class RemoteService : MarshalByRefObject, Public.IService {
		private Service service;

		public RemoteService (Service service)
                {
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
