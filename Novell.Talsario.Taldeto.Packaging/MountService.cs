/*
 * Serves file: URIs by scanning a local directory for packages into a ResolvableCatalog registered
 * with BundleManager. Mount normalises the URI, reads the recursive, alias and name options, and
 * starts a background scan; Refresh removes the current catalog and rescans. A scan runs on the
 * shared thread pool and reports through a Progress, and only one scan runs at a time.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging {

	public class MountService : Service {

		private Progress refreshProgress;

		private string alias;
		
		string path;
		bool recursive;
		ResolvableCatalog catalog;

		protected bool disposed = false;

		public MountService ()
		{
			remote = false;
		}

		public override bool CanMount (string uristr)
		{
			Uri u = new Uri (uristr);
			return (u.Scheme == System.Uri.UriSchemeFile);
		}
		
		public override Progress Mount (ServiceType service_type, string uri, IDictionary properties)
		{
			this.properties = properties;
			
			string dirsep = new String (Path.DirectorySeparatorChar, 1);
			if (! uri.EndsWith (dirsep))
				uri = uri + dirsep;

			Uri u = new Uri (uri);
			
			this.uri = uri;
			this.path = u.LocalPath;

			// A recursive option must hold a bool or the cast throws. Without the option, the flag
			// stays false.
			if (properties.Contains ("recursive"))
				this.recursive = (bool) properties ["recursive"];

			if (properties.Contains ("alias")) 
				this.alias = (string) properties ["alias"];
			else
				this.alias = this.path;
			
			if (properties.Contains ("name"))
				this.name = (string) properties ["name"];
			else
				this.name = Path.GetFileName (Path.GetDirectoryName (this.path));

			// The local path serves as both the service id and the catalog id.
			this.id = this.path;
			this.type = service_type;

			return Refresh (true);
		}

		public override Progress Refresh ()
		{
			Remove ();
			return Refresh (false);
		}
		
		Progress Refresh (bool mounting)
		{
			// While a scan is in flight, callers get the same Progress instead of starting a
			// second scan.
			lock (this) {
			    if (refreshProgress != null)
				    return refreshProgress;

			    refreshProgress = new Progress ("Refreshing: " + this.uri);
			    ZenThreadPool.SharedPool.RunThread (new ThreadStart (DoRefresh));
			    
			    return refreshProgress;
		    }
		}	

		void DoRefresh ()
		{
			try {
				if (! Directory.Exists (path)) {
					throw new ZenException (GettextCatalog.GetString ("Path '{0}' is not valid."), path);
				}
				Add ();
				// Clearing refreshProgress under the same lock lets the next Refresh start a new
				// scan.
				lock (this) {
					refreshProgress.Finish ();
					refreshProgress = null;
				}
			} catch (Exception ex) {
				// Any failure, including a missing directory, is reported on the Progress rather
				// than thrown to the caller.
				lock (this) {
					refreshProgress.Fail (ex, String.Format (GettextCatalog.GetString ("Failed to add packages from '{0}': {1}"), this.uri, ex.Message));
					refreshProgress = null;
				}
			}
		}

		void Remove ()
		{
			BundleManager.Remove (catalog);
		}
		
		/// <summary>
		/// Scans into a new catalog: BundleManager.Remove disposes the one it held.
		/// </summary>
		void Add ()
		{
			catalog = new ResolvableCatalog ();
			catalog.Id = id;
			catalog.Name = alias;
			catalog.DisplayName = this.name;
			catalog.Service = this;
			
			Package[] packages = PackageManager.MountDirectory (catalog, path, recursive);
			if (packages != null)
				catalog.AddPackages (packages);

			BundleManager.Add (catalog);

			catalog.IsSubscribed = true;
			
		}
		
		protected override void Dispose (bool disposing)
		{
			// The flag makes repeat Dispose calls do nothing. The catalog is only removed when
			// disposing is true.
			if (! disposed) {
				if (disposing) {
					Remove ();
				}

				disposed = true;
			}
		}
	}
}
