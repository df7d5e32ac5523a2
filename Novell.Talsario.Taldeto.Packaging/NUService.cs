/*
 * Mounts an update service from a URI. It can first register the machine with an XML-RPC
 * activation call, then refreshes on a pool thread. The refresh downloads the repo index and
 * builds one catalog per repo whose target matches the daemon's. For each catalog it reads
 * repodata/repomd.xml, downloads the listed data files and any patch files, hands the metadata
 * directory to the backend's yum parser, and adds the catalog to BundleManager. A single
 * refreshProgress, guarded by lock(this), makes concurrent refresh calls share one run, and Remove
 * takes the catalogs back out of BundleManager.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Xml;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging {
	public class NUService : Service, IRegisterable {

		protected bool disposed = false;

		/// <summary>
		/// The web cache gets the device ID and secret as user and password before any download is
		/// made.
		/// </summary>
		public NUService ()
		{
			cache = new WebCache ();
			cache.User = PreferenceManager.GetDeviceID ();
			cache.Password = PreferenceManager.GetSecret ();
			cache.PreAuthenticate = false;
		}

		private static string repomdFileName = "repodata/repomd.xml";

		private string repoUri;
		private ResolvableCatalog[] catalogs = null;
		private WebCache cache;
		public WebCache Cache {
			get { return cache; }
		}

		public override bool CanMount (string uri)
		{
			// Mounting is possible only when the index file exists under repo/ at the given URI.
			string probeUri = WebCache.GetMergedUri (uri, "repo/repoindex.xml");
			return WebCache.Exists (probeUri);
		}

		public override Progress Mount (ServiceType service_type, string uri, IDictionary properties)
		{
			this.id = uri;
			this.type = service_type;
			this.uri = uri;
			// repoUri is the base both for repoindex.xml and for the repo paths listed inside it.
			this.repoUri = WebCache.GetMergedUri (uri, "repo");
			this.name = uri;

			this.properties = properties;

			// A registration_code property routes through Register, which activates first and then
			// refreshes; otherwise the mounting refresh runs directly.
			string registration_code = properties ["registration_code"] as String;
			if (registration_code != null)
				return Register (registration_code);
			else
				return Refresh (true);
		}

		public override Progress Refresh ()
		{
			// The catalogs from the previous refresh are dropped before refreshing, so stale
			// catalogs do not stay in BundleManager next to the new ones; a refresh still running
			// keeps its catalogs and is returned.
			lock (this) {
				if (refreshProgress != null)
					return refreshProgress;
				Remove ();
				return Refresh (false);
			}
		}

		/// <summary>
		/// The finalizer passes false, so it leaves BundleManager alone; only Dispose(true) removes
		/// the catalogs.
		/// </summary>
		~NUService ()
		{
			Dispose (false);
		}

		/// <summary>
		/// Activation errors are not thrown to the caller; they come back as an already failed
		/// Progress named after the service. After a successful activation the public Refresh runs,
		/// which drops the current catalogs first.
		/// </summary>
		public Progress Register (string key)
		{
			try {
				Activate (key, null, null);
			} catch (Exception e) {
				Progress p = new Progress (String.Format ("Registering '{0}'", Name));
				p.Fail (e.Message);
				return p;
			}

			return Refresh ();
		}

		protected override void Dispose (bool disposing)
		{
			if (!disposed) {
				if (disposing) {
					Remove ();
				}
				disposed = true;
			}
		}

		/// <summary>
		/// A second call does nothing, because catalogs is set to null once its entries have left
		/// BundleManager.
		/// </summary>
		private void Remove ()
		{
			if (catalogs == null)
				return;

			foreach (ResolvableCatalog c in catalogs) {
				BundleManager.Remove (c);
			}

			catalogs = null;
		}

		private MultiProgress refreshProgress = null;

		/// <summary>
		/// Both Refresh overloads share one in-flight MultiProgress, so a caller arriving while
		/// DoRefresh runs gets that same object. The mounting flag only changes the progress name.
		/// </summary>
		private Progress Refresh (bool mounting)
		{
			lock (this) {
				if (refreshProgress != null) {
					return refreshProgress;
				}
				string name;
				if (mounting) 
					name = "Adding Novell Update Service " + Uri;
				else
					name = "Refreshing" + Uri;
				refreshProgress = new MultiProgress (name);

				// DoRefresh runs on the shared pool, so the caller gets the progress back before
				// any download starts.
				ZenThreadPool.SharedPool.RunThread (new ThreadStart (DoRefresh));
				return refreshProgress;
			}
		}

		private void DoRefresh ()
		{
			string path = null;
			// Exceptions from the index download are swallowed below, and the outcome is read from
			// dp.Status instead.
			DownloadProgress dp = new DownloadProgress (WebCache.GetMergedUri (repoUri, "repoindex.xml"));
			
			try {
				path = cache.Download (dp);
			} catch {
				// due to the async nature of the downloads, if
				// something goes wrong with the 'redirect' or
				// anything, the exceptions from the WebResponses
				// dont seem to be propogated, resulting in
				// seemingly random failures.  
				// The Status check below catches the fail, so
				// we'll just eat it
			}

			// When the index response carries the auth header, its value is copied into the
			// cache's request headers, so later catalog and metadata downloads through this cache
			// carry it.
			if (dp.Status == ProgressStatus.Succeeded) {
				// we could teach the downloading code to give us
				// cookies or add the special x-obscure header, so
				// we'll just check it
				if (dp.ResponseHeaders != null
				    && dp.ResponseHeaders ["X-RC-Auth"] != null)
					cache.RequestHeaders ["X-RC-Auth"] = dp.ResponseHeaders ["X-RC-Auth"];

				// An exception while parsing the index or handling any catalog's metadata fails
				// the whole refresh. Catalogs already added to BundleManager before the failure
				// stay there and stay in catalogs.
				try {
					using (Stream stream = Util.OpenMaybeCompressedFile (path, FileMode.Open)) {
						catalogs = ResolvableCatalogFromXml (new XmlTextReader (stream), repoUri);
					}

					foreach (ResolvableCatalog c in catalogs) {
						c.Cache = cache;
						c.Service = this;
						AddCatalog (c);
					}

					refreshProgress.Start ();
				} catch (Exception e) {
					refreshProgress.Fail (e, String.Format ("Failed to parse XML metadata: " + e.Message));
				}
			} else {
				refreshProgress.Fail (String.Format ("Failed to download XML metadata: " + dp.Message));
			}

			// Finish runs on success and failure alike, and clearing refreshProgress under the
			// lock lets the next Refresh call start a new run.
			lock (this) {
				refreshProgress.Finish ();
				refreshProgress = null;
			}
		}

		/// <summary>
		/// Reads repo elements from a repoindex document and makes a catalog for each one whose
		/// distro_target equals the daemon target name. alias becomes Name, name becomes
		/// DisplayName, and path resolved against baseUrl becomes both Url and Id. Elements without
		/// attributes, end tags included, are skipped.
		/// </summary>
		public static ResolvableCatalog[] ResolvableCatalogFromXml (XmlTextReader reader, string baseUrl)
		{
			ArrayList repos = new ArrayList ();

			reader.MoveToContent ();
			reader.ReadStartElement ("repoindex");
			// The reader already stands on the first child, which may be the first repo.
			for (; !reader.EOF; reader.Read ()) {
				if (reader.LocalName != "repo")
					continue;

				if (! reader.HasAttributes)
					continue;

				if (reader ["distro_target"] != DaemonProperties.Target.Name)
					continue;

				ResolvableCatalog rc = new ResolvableCatalog ();
				rc.Name = reader ["alias"];
				rc.DisplayName = reader ["name"];

				// priority is optional; a value that is not an integer makes int.Parse throw,
				// which DoRefresh reports as a parse failure.
				if (reader ["priority"] != null)
					rc.Priority = int.Parse (reader ["priority"]);

				rc.Url = WebCache.GetMergedUri (baseUrl, reader ["path"]);
				rc.Id = rc.Url;

				repos.Add (rc);
			}

			return (ResolvableCatalog []) repos.ToArray (typeof (ResolvableCatalog));
		}

		private void AddCatalog (ResolvableCatalog catalog)
		{
			// A catalog reaches BundleManager only after ParseRepomd returns, so a metadata
			// failure keeps it out.
			ParseRepomd (catalog);
			BundleManager.Add (catalog);
		}

		/// <summary>
		/// For each data element, downloads the file named by its location; only data of type
		/// patches is then scanned for patch files. The local repomd path, cut as below, goes to
		/// the backend's yum parser with NUPackage as the package type.
		/// </summary>
		private void ParseRepomd (ResolvableCatalog catalog)
		{
			string repomdPath = cache.Download (WebCache.GetMergedUri (catalog.Url, repomdFileName));
			using (Stream stream = File.OpenRead (repomdPath)) {
				XmlTextReader reader = new XmlTextReader (stream);
				while (reader.Read ()) {
					if (reader.NodeType != XmlNodeType.Element)
						continue;

					if (reader.LocalName != "data")
						continue;

					string type = reader ["type"];
					string path = ParseRepomdEntry (reader, catalog);

					if (type == "patches") {
						DownloadPatches (path, catalog);
					}
				}
			}

			// For example, a local path ending in /x/repodata/repomd.xml loses its last 19
			// characters and becomes the directory /x/.
			repomdPath = repomdPath.Substring (0, repomdPath.Length - repomdFileName.Length);

			Backend.Current.ParseMetadata ("yum", typeof (NUPackage), this.uri, repomdPath, catalog);
		}

		/// <summary>
		/// Moves the shared reader to the first location inside the current data element and
		/// downloads its href, or returns null if the data element ends first. The nodes it reads
		/// are consumed, so the caller's loop resumes after them.
		/// </summary>
		private string ParseRepomdEntry (XmlTextReader reader, ResolvableCatalog catalog)
		{
			string local_path = null;
			while (reader.Read ()) {
				if (reader.NodeType == XmlNodeType.Element
				    && reader.LocalName == "location") {
					string repo_path = WebCache.GetMergedUri (catalog.Url, reader ["href"]);
					local_path = cache.Download (repo_path);
					break;
				}

				if (reader.NodeType == XmlNodeType.EndElement
				    && reader.LocalName == "data") {
					break;
				}
			}
			return local_path;
		}

		private void DownloadPatches (string path, ResolvableCatalog catalog)
		{
			// While patch files are downloaded, the global cache is forced on, and the previous
			// value is restored afterwards, also after an exception.
			bool oldForceCache = WebCache.ForceCache;
			WebCache.ForceCache = true;

			try {
				using (Stream stream = Util.OpenMaybeCompressedFile (path, FileMode.Open)) {
					XmlTextReader reader = new XmlTextReader (stream);
					while (reader.Read ()) {
						if (reader.NodeType == XmlNodeType.Element
						    && reader.LocalName == "patch") {
							ReadPatch (reader, catalog);
						}
					}
				}
			} finally {
				WebCache.ForceCache = oldForceCache;
			}
		}


		/// <summary>
		/// Downloads every location href inside one patch element and stops at its end tag; the
		/// files are only cached, and their paths are not kept.
		/// </summary>
		private void ReadPatch (XmlTextReader reader, ResolvableCatalog catalog)
		{
			while (reader.Read ()) {
				if (reader.NodeType == XmlNodeType.Element
				    && reader.LocalName == "location") {
						string repo_path = WebCache.GetMergedUri (catalog.Url, reader ["href"]);
					cache.Download (repo_path);
					continue;
				}

				if (reader.NodeType == XmlNodeType.EndElement
				    && reader.LocalName == "patch") {
					return;
				}
			}
		}

		/// <summary>
		/// Writes a string parameter as nested param, value and string elements, the layout XML-RPC
		/// uses.
		/// </summary>
		private void WriteStringParam (XmlTextWriter writer, string value)
		{
			writer.WriteStartElement ("param");
			writer.WriteStartElement ("value");
			writer.WriteElementString ("string", value);
			writer.WriteEndElement ();
			writer.WriteEndElement ();
		}

		/// <summary>
		/// Writes one struct member: a name element holding the key, then the value wrapped as in
		/// WriteStringParam.
		/// </summary>
		private void WriteStructString (XmlTextWriter writer,
					string key,
					string value)
		{
			writer.WriteStartElement ("member");
			writer.WriteElementString ("name", key);
			writer.WriteStartElement ("value");
			writer.WriteElementString ("string", value);
			writer.WriteEndElement ();
			writer.WriteEndElement ();
		}

		/// <summary>
		/// Reads the response body as an XML-RPC reply and returns the first string member value of
		/// its fault, or null when there is no fault.
		/// </summary>
		private string GetFault (System.Net.HttpWebResponse response)
		{
			XmlDocument doc = new XmlDocument ();
			doc.Load (response.GetResponseStream ());
			
			XmlNode fault = doc.SelectSingleNode ("/methodResponse/fault/value/struct/member/value/string");
			if (fault != null)
				return fault.InnerText;
				
			return null;
		}

		/// <summary>
		/// Hashes the UTF-8 bytes of input with MD5 and returns lowercase hex with two digits per
		/// byte, so byte 10 gives 0a and the result has 32 characters.
		/// </summary>
		private static string GetMD5 (string input)
		{
			System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding ();
			
			byte[] data = new Byte [input.Length];
			int size = enc.GetBytes (input,
						 0,
						 input.Length,
						 data,
						 0);
			
			System.Security.Cryptography.HashAlgorithm md5
				= System.Security.Cryptography.HashAlgorithm.Create ("MD5");
			byte[] result = md5.ComputeHash (data, 0, size);
			
			// yucky hex
			string resultStr = "";
			foreach (byte x in result) {
				resultStr += x.ToString ("x02");
			}
			return resultStr;
		}

		private static string GetPassword ()
		{
			string mySecret = PreferenceManager.GetDeviceID () + ":Express:" + PreferenceManager.GetSecret ();
			return GetMD5 (mySecret);
		}

		/// <summary>
		/// Posts an rcserver.activate call with the device ID, the hashed password, and a struct of
		/// key, host name and the optional email and alias; a null email or alias is left out. A
		/// fault in the reply is thrown as ZenException, while errors from GetResponse propagate as
		/// they are.
		/// </summary>
		private void Activate (string key, string email, string alias)
		{
			string url = WebCache.GetMergedUri (this.uri, "RPC2/redcarpet-client.php");
			
			
			System.Net.HttpWebRequest req = (System.Net.HttpWebRequest) System.Net.WebRequest.Create (url);
			req.Method = "POST";
			
			req.Proxy = WebProxy.GetProxy ();

			XmlTextWriter xml = new XmlTextWriter (req.GetRequestStream (),
							System.Text.Encoding.UTF8);
							
			xml.WriteStartDocument ();

			xml.WriteStartElement ("methodCall");
			xml.WriteElementString ("methodName", "rcserver.activate");
			xml.WriteStartElement ("params");
			WriteStringParam (xml, PreferenceManager.GetDeviceID ());
			WriteStringParam (xml, GetPassword ());
			xml.WriteStartElement ("param");
			xml.WriteStartElement ("value");
			xml.WriteStartElement ("struct");

			WriteStructString (xml, "key", key);
			WriteStructString (xml, "hostname",
					   System.Net.Dns.GetHostName ());
			if (email != null)
				WriteStructString (xml, "email", email);
			if (alias != null)
				WriteStructString (xml, "alias", alias);
			// WriteEndDocument closes every element still open, from the struct out to methodCall.
			xml.WriteEndDocument ();
			xml.Close ();
			
			System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse) req.GetResponse ();
			
			string fault = GetFault (resp);
			
			resp.Close ();
			
			if (fault != null)
				throw new ZenException ("Failed to activate: " + fault);
		}
	}
}
