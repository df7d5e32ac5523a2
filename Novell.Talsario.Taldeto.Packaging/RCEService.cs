using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Threading;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging {

	/// <summary>
	/// An RCE server's package list, mounted by its address. The packages are read with
	/// RCEPackage.FromXml and their files are downloaded from beside the list.
	/// </summary>
	public class RCEService : Service {

		private Progress refreshProgress;
		private WebCache cache;
		private RCECatalog catalog;

		public RCEService ()
		{
			cache = new WebCache ();
			// As for the other servers, the device authenticates with its id and secret.
			cache.User = PreferenceManager.GetDeviceID ();
			cache.Password = PreferenceManager.GetSecret ();
			cache.PreAuthenticate = false;
		}

		/// <summary>
		/// True only for a document whose root element is packages, so addresses of other
		/// servers are left to their own service types. The HEAD request first spares a missing
		/// address the download's retries.
		/// </summary>
		public override bool CanMount (string uri)
		{
			if (!WebCache.Exists (uri))
				return false;
			try {
				using (Stream stream = Util.OpenMaybeCompressedFile (cache.Download (uri), FileMode.Open)) {
					XmlTextReader reader = new XmlTextReader (stream);
					reader.MoveToContent ();
					return reader.LocalName == "packages";
				}
			} catch (Exception) {
				return false;
			}
		}

		public override Progress Mount (ServiceType service_type, string uri, IDictionary properties)
		{
			this.id = uri;
			this.type = service_type;
			this.uri = uri;
			this.properties = properties;
			if (properties.Contains ("name"))
				this.name = (string) properties ["name"];
			else
				this.name = uri;

			return Refresh ();
		}

		/// <summary>
		/// A refresh that is already running returns its progress rather than starting a second
		/// one.
		/// </summary>
		public override Progress Refresh ()
		{
			lock (this) {
				if (refreshProgress != null)
					return refreshProgress;

				refreshProgress = new Progress ("Refreshing: " + this.uri);
				ZenThreadPool.SharedPool.RunThread (new ThreadStart (DoRefresh));
				return refreshProgress;
			}
		}

		/// <summary>
		/// Reads the list into a new catalog, which then takes the place of the old one.
		/// </summary>
		void DoRefresh ()
		{
			try {
				RCECatalog c = new RCECatalog ();
				c.Id = id;
				c.Name = uri;
				c.DisplayName = name;
				c.Service = this;
				c.FileUrl = WebCache.GetBaseUri (uri);
				c.Cache = cache;

				using (Stream stream = Util.OpenMaybeCompressedFile (cache.Download (uri), FileMode.Open)) {
					c.AddPackages (RCEPackage.FromXml (new XmlTextReader (stream), c));
				}

				Remove ();
				catalog = c;
				BundleManager.Add (catalog);
				lock (this) {
					refreshProgress.Finish ();
					refreshProgress = null;
				}
			} catch (Exception ex) {
				lock (this) {
					refreshProgress.Fail (ex, String.Format (GettextCatalog.GetString ("Failed to read packages from '{0}': {1}"), this.uri, ex.Message));
					refreshProgress = null;
				}
			}
		}

		void Remove ()
		{
			if (catalog != null)
				BundleManager.Remove (catalog);
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing)
				Remove ();
		}
	}
}
