using System;
using System.Collections;
using System.Threading;

using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;


namespace Novell.Talsario.Taldeto.Packaging
{
	/// <summary>
	/// Mounts local, network or removable media (cd, nfs, smb, iso, etc.) through the zypp backend.
	/// </summary>
	public class ZyppService : Service
	{
		protected bool disposed = false;
		private ResolvableCatalog catalog;
		private Progress refreshProgress;

		public ZyppService () : base()
		{
			// Marks the service as not remote.
			remote = false;
		}


		public override bool CanMount (string uri)
		{
			if ((uri.IndexOf ("cd://") == 0)
			     || (uri.IndexOf ("nfs://") == 0)
			     || (uri.IndexOf ("cifs://") == 0)
			     || (uri.IndexOf ("dvd://") == 0)
			     || (uri.IndexOf ("smb://") == 0)
			     || (uri.IndexOf ("file://") == 0)
			     || (uri.IndexOf ("dir://") == 0)
			     || (uri.IndexOf ("hd://") == 0)
			     || (uri.IndexOf ("iso://") == 0)
			     || (uri.IndexOf ("ufs://") == 0))
				return true;

			return false;
		}

		public override Progress Mount (ServiceType service_type, string uri, IDictionary properties)
		{
			ICollection keys = properties.Keys;
			if (keys.Count != 1)
				throw new ZenException ("Please provide a name for the service");

			string name = "";
			foreach (object key in keys) {
				name = properties [key] as string;
				break;
			}

			id = uri;
			type = service_type;
			this.uri = uri;
			this.name = name;
			this.properties = properties;

			return Refresh (true);
		}

		public override Progress Refresh ()
		{
			// Unlike yum, every refresh drops the catalog first; a refresh still running keeps its
			// catalog and is returned.
			lock (this) {
				if (refreshProgress != null)
					return refreshProgress;
				Remove ();

				return Refresh (false);
			}
		}

		//
		// Finalizer
		//

		~ZyppService ()
		{
			Dispose (false);
		}

		//
		// IDisposeable
		//
		protected override void Dispose (bool disposing)
		{
			if (!disposed) {
				if (disposing) {
					Remove ();
				}
				disposed = true;
			}
		}

		//
		// Private Methods
		//

		private void Remove ()
		{
			// remove catalog from the bundle manager
			if (catalog != null && BundleManager.LookupCatalogById (catalog.Id) != null) {
				BundleManager.Remove (catalog);
			}
		}

		//
		// async song and dance
		//
		private Progress Refresh (bool mounting)
		{
			lock (this) {
				// we're already refreshing
				if (refreshProgress != null)
					return refreshProgress;

				string progressStr;
				if (mounting)
					progressStr = "Adding zypp service";
				else
					progressStr = "Refreshing zypp service";

				refreshProgress = new MultiProgress (progressStr);

				ZenThreadPool.SharedPool.RunThread (new ThreadStart (DoRefresh));
				return refreshProgress;
			}
		}

		// Thread spawned by Refresh
		private void DoRefresh ()
		{
			// create a new catalog to hold these packages: BundleManager.Remove disposes the one
			// it held
			catalog = new ResolvableCatalog ();
			catalog.Id = uri;
			catalog.Name = uri;
			catalog.DisplayName = name;
			catalog.Service = this;

			try {
				Backend.Current.ParseMetadata ("zypp", typeof (ZyppPackage), uri, uri, catalog);
				// add the packages & patches to the catalog manager
				BundleManager.Add (catalog);
				RedCarpetBackend.UpdatePatchStatus();		// find out new status of patches
			} catch (Exception e) {
				// A failed progress stays failed, so the Finish below leaves it so.
				refreshProgress.Fail (e.Message);
			}
			lock (this) {
				refreshProgress.Finish ();
				refreshProgress = null;
			}
		}
	}
}
