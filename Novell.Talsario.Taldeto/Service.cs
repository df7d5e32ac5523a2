/*
 * Abstract base for a mountable service. Each instance gets a fresh GUID string as Id and a
 * default name from a counter shared by all instances. Subclasses fill in the uri, type,
 * properties and remote flag, and supply mounting, refresh and disposal. Dispose reaches the
 * subclass Dispose(true) once, then suppresses finalization.
 */
using System;
using System.Collections;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	public abstract class Service : IDisposable
	{
		private static int counter;

		protected string id;
		protected string uri;
		protected string name;
		protected ServiceType type;
		protected IDictionary properties;
		private ServiceStatus status;
		protected bool disposed;

		public Service ()
		{
			id = Guid.NewGuid ().ToString ();
			// The increment comes first, so the first service is named Unknown 1 and the second
			// Unknown 2.
			name = string.Format ("Unknown {0}", ++counter);
		}

		public string Id {
			get {
				return id;
			}
		}

		public string Uri {
			get {
				return uri;
			}
		}

		public string Name {
			get {
				return name;
			}
		}
		
		public ServiceType ServiceType {
			get {
				return type;
			}
		}
		
		public IDictionary Properties {
			get {
				return properties;
			}
		}

		public ServiceStatus Status {
			get {
				return status;
			}

			set {
				status = value;
			}
		}

		protected bool remote = true;
		public bool IsRemote {
			get {
				return remote;
			}
		}

		public void Dispose ()
		{
			if (!disposed) {
				Dispose (true);
				disposed = true;
				GC.SuppressFinalize (this);
			}
		}

		public abstract bool CanMount (string uri);
		public abstract Progress Mount (ServiceType type, string uri, 
						IDictionary properties);
		public abstract Progress Refresh ();

		protected abstract void Dispose (bool disposing);
	}
}
