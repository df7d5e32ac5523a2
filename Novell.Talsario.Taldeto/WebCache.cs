/*
 * Fetches http, https, ftp and file URIs into an on-disk cache, keeping for each URI a content
 * file plus a separate ".info" metadata file handled through CacheInfo. The synchronous Download
 * retries DownloadInternal up to "max-retries" times, and DownloadInternal dispatches on the
 * scheme. The async variants wrap the arguments in a DownloadItem and queue it on one static
 * thread pool, whose size follows the "max-downloads" preference. HTTP fetches send conditional
 * and range requests so that complete or partial cache entries can be reused, and every path
 * reports through DownloadProgress. Static Expire methods prune the cache by download age and then
 * by total size.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using ICSharpCode.SharpZipLib.GZip;
using log4net;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{

	public class WebCache : ICredentials
	{

		/// <summary>
		/// Suffix of metadata files. ExpireBySize deletes entries only through files with this
		/// extension; GetInfoFilename appends it.
		/// </summary>
		public const string CacheExtension = ".info";

		/// <summary>
		/// Bytes requested per read in both download loops; reads are also clamped below this to
		/// stop at the end of the body.
		/// </summary>
		private const int ChunkSize = 8192;

		//
		// Global Expiry Stuff
		//

		private static readonly ILog log = LogManager.GetLogger (typeof (WebCache));

		/// <summary>
		/// Shared by every WebCache instance. Its MaxThreads follows the "max-downloads" preference
		/// through OnMaxDownloadsChanged.
		/// </summary>
		private static ZenThreadPool pool;
		/// <summary>
		/// When set, an HTTP download whose cache entry is complete returns the cached file without
		/// contacting the server. It is static, so it affects all instances.
		/// </summary>
		private static bool forceCache;

		private string user;
		private string password;
		private string cachedir;
		private WebHeaderCollection requestHeaders;
		/// <summary>
		/// Copied into HttpWebRequest.PreAuthenticate for each HTTP request; FTP requests ignore
		/// it.
		/// </summary>
		private bool preauth = true;

		/// <summary>
		/// Subscribes to the "cache-directory" preference so cachedir tracks later changes, and
		/// starts with an empty set of extra request headers.
		/// </summary>
		public WebCache ()
		{
			cachedir = PreferenceManager.GetString ("cache-directory");
			Preference pref = PreferenceManager.LookupPreference ("cache-directory");
			pref.Changed += new EventHandler (CacheDirectoryChanged);
			requestHeaders = new WebHeaderCollection ();
		}

		/// <summary>
		/// Sets no preference subscription and leaves requestHeaders null; DownloadInternalHttp
		/// checks for null before adding them.
		/// </summary>
		public WebCache (string directory)
		{
			cachedir = directory;
		}

		/// <summary>
		/// The pool starts with a minimum of 0 threads and a maximum read from "max-downloads".
		/// </summary>
		static WebCache ()
		{
			pool = new ZenThreadPool (0, PreferenceManager.GetInteger ("max-downloads"));
			Preference pref = PreferenceManager.LookupPreference ("max-downloads");
			pref.Changed += new EventHandler (OnMaxDownloadsChanged);
		}

		public static bool ForceCache {
			get { return forceCache; }
			set { forceCache = value; }
		}

		public string User {
			get { return user; }
			set { user = value; }
		}

		public string Password {
			get { return password; }
			set { password = value; }
		}

		public string CacheDirectory {
			get { return cachedir; }
			set { cachedir = value; }
		}

		public WebHeaderCollection RequestHeaders {
			get { return requestHeaders; }
			set { requestHeaders = value; }
		}

		public bool PreAuthenticate {
			get { return preauth; }
			set { preauth = value; }
		}

		private void CacheDirectoryChanged (object pref, EventArgs e)
		{
			cachedir = PreferenceManager.GetString ("cache-directory");
		}

		private static void OnMaxDownloadsChanged (object pref, EventArgs args)
		{
			pool.MaxThreads = PreferenceManager.GetInteger ("max-downloads");
		}

		// Strip the last segment off the uri.
		public static string GetBaseUri (string uriString)
		{
			Uri uri = new Uri (uriString);
			StringBuilder sb = new StringBuilder (uri.GetLeftPart (UriPartial.Authority));

			string previous = null;
			foreach (string segment in uri.Segments) {
				if (previous != null)
					sb.Append (previous);
				previous = segment;
			}

			return sb.ToString ();
		}

		/// <summary>
		/// Any exception, including a malformed URI string, yields false.
		/// </summary>
		public static bool Exists (string uri)
		{
			try {
				return Exists (new Uri (uri));
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Only http and https are probed, with a HEAD request. A 304 response, which arrives as a
		/// WebException, still counts as existing; any other WebException means false.
		/// </summary>
		public static bool Exists (Uri uri)
		{
			if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
				return false;

			try {
				HttpWebRequest request = (HttpWebRequest) WebRequest.Create (uri);
				request.Method = "HEAD";
				request.KeepAlive = false;
				WebResponse response = request.GetResponse ();
				response.Close ();
				return true;
			} catch (WebException e) {
				HttpWebResponse response = e.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.NotModified)
					return true;
				return false;
			}
		}

		public static string GetMergedUri (string parent, string child)
		{
			// A null child yields the parent unchanged. An absolute child (one of the listed
			// schemes directly followed by "://") or a child starting with the directory separator
			// is returned as is.
			if (child == null)
				return parent;

			string [] schemes = new string [] { Uri.UriSchemeHttp, Uri.UriSchemeHttps,
							    Uri.UriSchemeFtp, Uri.UriSchemeFile };
			string delimiter = Uri.SchemeDelimiter;

			foreach (string scheme in schemes) {
				int len = scheme.Length;
				if (child.StartsWith (scheme) && child.IndexOf (delimiter, len) == len)
					return child;
			}

			if (child.IndexOf (Path.DirectorySeparatorChar) == 0)
				return child;

			if (!parent.EndsWith ("/"))
				return parent + "/" + child;

			return parent + child;
		}

		/// <summary>
		/// An existing info file is reused as it stands, so the path argument only shapes the
		/// content location of a new entry, when restoring throws FileNotFoundException.
		/// </summary>
		private CacheInfo GetCacheInfo (Uri uri, string path)
		{
			try {
				return CacheInfo.Restore (GetInfoFilename (uri));
			} catch (FileNotFoundException) {
				return new CacheInfo (GetCacheFilename (uri, path), GetInfoFilename (uri));
			}
		}

		private string GetCacheFilename (Uri uri, string path)
		{
			string filename;
			if (path != null) {
				filename = Path.Combine (Path.Combine (cachedir, path),
							 Path.GetFileName (uri.AbsolutePath));
			} else {
				filename = Path.Combine (Path.Combine (Path.Combine (cachedir, "files"), uri.Host),
							 uri.AbsolutePath.TrimStart ('/'));
			}

			if (uri.AbsolutePath == "/")
				filename += "[root]";

			Directory.CreateDirectory (Path.GetDirectoryName (filename));
			return filename;
		}

		private string GetInfoFilename (Uri uri)
		{
			string filename = Path.Combine (Path.Combine (Path.Combine (cachedir, "info"), uri.Host),
							uri.AbsolutePath.TrimStart ('/'));

			if (uri.AbsolutePath == "/")
				filename += "[root]";

			filename += CacheExtension;

			Directory.CreateDirectory (Path.GetDirectoryName (filename));
			return filename;
		}

		/// <summary>
		/// Returns the same user and password for every URI and method; this is what
		/// DownloadInternalHttp hands the request as its credentials.
		/// </summary>
		public NetworkCredential GetCredential (Uri uri, string method)
		{
			return new NetworkCredential (user, password);
		}

		/// <summary>
		/// Orders files by creation time, oldest first, for ExpireBySize.
		/// </summary>
		private class FileInfoComparer : IComparer
		{
			public int Compare (object x, object y)
			{
				DateTime d1 = ((FileInfo) x).CreationTime;
				DateTime d2 = ((FileInfo) y).CreationTime;
				if (d1 > d2)
					return 1;
				if (d1 < d2)
					return -1;
				return 0;
			}
		}

		// Returns the size of the entry's files when they are deleted, otherwise 0.
		static long ExpireFile (DateTime date, string file)
		{
			// The size counts the info file plus the content bytes, with a negative ActualLength
			// clamped to 0. An info file of 300 bytes with ActualLength 5000 returns 5300. Any
			// exception, such as an unreadable info file, leaves the entry and returns 0.
			try {
				CacheInfo ci = CacheInfo.Restore (file);
				if (ci.DownloadDate < date)	// Download date is older
					// than cutoff.
				{
					long size = new FileInfo (file).Length + Math.Max (ci.ActualLength, 0);
					ci.Delete ();
					return size;
				}
			} catch (Exception) {
			}
			return 0;
		}

		// Recursively expire cached files in dir if download date is less
		// than date.
		private static void ExpireByDate (DateTime date,  string dir)
		{
			try {
				// Only info files are examined; each deletion goes through CacheInfo.Delete for
				// that entry.
				foreach (string file in Directory.GetFiles (dir, "*.info")) {
					ExpireFile (date, file);
				}
            
				foreach (string path in Directory.GetDirectories (dir)) {
					ExpireByDate (date, path);
				}
			} catch (DirectoryNotFoundException) {
			} // Root cache dir never gets created if we don't use it.
		}

		// Recursively build list of cached content files.
		private static void GetFilesToExpire (ArrayList list, string dir, DateTime minAge)
		{
			try {
				// Collects content and info files alike. minAge equal to DateTime.MinValue
				// disables the creation-time filter.
				foreach (string file in Directory.GetFiles (dir)) {
					FileInfo fi = new FileInfo (file);
					if (minAge == DateTime.MinValue || fi.CreationTime < minAge)
						list.Add (fi);
				}

				foreach (string path in Directory.GetDirectories (dir)) {
					GetFilesToExpire (list, path, minAge);
				}
			} catch (DirectoryNotFoundException) {
			} // Root cache dir never gets created if we don't use it.
		}

		// Delete the oldest entries until cache is under a max size.
		private static void ExpireBySize (long maxSize, string dir, DateTime minAge)
		{
			ArrayList files = new ArrayList ();

			// The list includes both kinds of file, so the total below counts content and metadata
			// together.
			GetFilesToExpire (files, dir, minAge);

			files.Sort (new FileInfoComparer ()); // Smallest dates first.

			// First, find the total size of the cache.
			long curSize = 0;

			foreach (FileInfo info in files) {
				curSize += info.Length;
			}

			// Remember, maxSize is in Mb so need to convert to Bytes.
			maxSize = maxSize * 1024 * 1024;

			// Now, delete the oldest content files until we get under
			// the max size.
			foreach (FileInfo info in files) {
				// Stops as soon as the running total falls below the limit. Content files are
				// skipped, but their bytes are still subtracted when their own info file is
				// expired.
				if (curSize < maxSize)
					break;
            
				// An entry is deleted through its info file, which takes its content file along.
				if (info.Extension != CacheExtension)
					continue;
				// A cutoff of DateTime.Now makes almost any entry qualify, so this deletes the
				// entry regardless of age. A failed deletion returns 0 and the loop moves on.
				curSize -= ExpireFile (DateTime.Now,  info.FullName);
			}

			files = null;		// be nice.
		}

		// dir is optional on both of the below functions. Default is the
		// cache directory.
		public static void Expire (DateTime date, long size, string dir)
		{
			// The whole cleanup is skipped unless "cache-cleanup-enabled" is set.
			if (!PreferenceManager.GetBoolean ("cache-cleanup-enabled"))
				return;

			// Age pruning runs only when the cutoff lies more than a day in the past, so a maximum
			// age of 0 days skips it. Size pruning runs only for a positive size, given in MB.
			if (DateTime.Now - date > TimeSpan.FromDays (1))
				ExpireByDate (date, dir);
			if (size > 0)
				ExpireBySize (size, dir, DateTime.MinValue);
		}

		public static void Expire (DateTime date, long size)
		{
			Expire (date, size, PreferenceManager.GetString ("cache-directory"));
		}

		public static void Expire ()
		{
			log.Info (GettextCatalog.GetString ("Expiring cached files..."));

			// For a "max-cache-age" of 30, the cutoff is now minus 30 days.
			int maxAge = PreferenceManager.GetInteger ("max-cache-age");

			DateTime date = DateTime.Now.Subtract (TimeSpan.FromDays (maxAge));

			long size = PreferenceManager.GetInteger ("cache-max-size-in-mb");

			Expire (date, size);
		}

		// Recursively find the size of dir.
		public static long GetSize (string dir)
		{
			// Sums file lengths recursively. A missing directory stops the walk and returns what
			// was counted so far (0 for a missing root).
			long size = 0;
			try {
				foreach (string file in Directory.GetFiles (dir)) {
					FileInfo fi = new System.IO.FileInfo (file);
					size += fi.Length;
				}
            
				foreach (string path in Directory.GetDirectories (dir)) {
					size += GetSize (path);
				}
			} catch (DirectoryNotFoundException) {
			} // Root cache dir never gets created if we don't use it.

			return size;
		}

		private static string GetSslError (Exception e)
		{
			if (e == null)
				return null;

			// Exact type checks, so subclasses of either exception don't match. A WebException is
			// unwrapped to its inner exception; an IOException returns its inner exception's
			// message, which is taken to be the SSL failure text.
			if (e.GetType () == typeof (WebException))
				return GetSslError (e.InnerException);

			if (e.GetType () == typeof (System.IO.IOException) &&
			    e.InnerException != null &&
			    e.InnerException.Message != null) {
				return e.InnerException.Message;
			}

			return null;
		}

		// Default cache dir.
		public static long GetSize ()
		{
			return GetSize (PreferenceManager.GetString ("cache-directory"));
		}

		public string Download (DownloadProgress progress)
		{
			return Download (new Uri (progress.Uri), null, progress);
		}

		public string Download (string uri, DownloadProgress progress)
		{
			return Download (new Uri (uri), null, progress);
		}

		public string Download (string uri, string destinationPath, DownloadProgress progress)
		{
			return Download (new Uri (uri), destinationPath, progress);
		}

		public string Download (Uri uri, string destinationPath, DownloadProgress progress)
		{
			int numTries = 0;
			string path = null;
			Exception lastException = null;
			// A "max-retries" of 0 or less makes no attempt and returns null without failing the
			// progress.
			while (numTries < PreferenceManager.GetInteger ("max-retries")) {
				try {
					log.Info (String.Format ("Attempting to retrieve '{0}' (try {1})", uri, numTries + 1));
					path = DownloadInternal (uri, destinationPath, progress);
					lastException = null;
				} catch (Exception e) {
					log.Info (String.Format ("Retrieval of '{0}' (try {1}) failed: {2}", 
								  uri, numTries+1, e.Message));
					lastException = e;
				}

				// If we get here without an exception, we have success.
				if (lastException == null)
					break;
			
				++numTries;
				// Sleeps after every failed attempt, the last one included. Thread.Sleep takes
				// milliseconds, so "retry-delay" is read in milliseconds.
				Thread.Sleep (PreferenceManager.GetInteger ("retry-delay"));
			}

			if (lastException != null) {
				// Network and IO failures are reported by message only, preferring the SSL text
				// when GetSslError finds one; other exceptions are also attached to the progress.
				// The exception is rethrown either way.
				if (lastException is WebException || lastException is System.IO.IOException) {
					string message = lastException.Message;
					string sslError = GetSslError(lastException);
					if (sslError != null) {
						message = sslError;
					}
					progress.Fail (String.Format(GettextCatalog.GetString("Download failed: ({0}) {1}"), uri, message));
				} else {
					progress.Fail (lastException, String.Format(GettextCatalog.GetString("Download failed: ({0}) {1}"), uri, lastException.Message));
				}
				throw lastException;
			}

			return path;
		}

		/// <summary>
		/// Equality and hash depend only on Uri, so two items for the same URI compare equal
		/// whatever their path, cache or progress.
		/// </summary>
		class DownloadItem {
			public WebCache Cache;
			public string Path;
			public Uri Uri;
			public DownloadProgress Progress;

			public DownloadItem (WebCache cache, Uri uri, string path, DownloadProgress progress)
			{
				Cache = cache;
				Uri = uri;
				Path = path;
				Progress = progress;
			}

			public override int GetHashCode ()
			{
				return Uri.GetHashCode ();
			}

			public override bool Equals (Object o)
			{
				DownloadItem item = o as DownloadItem;
				if (item == null)
					return false;

				return item.Uri.Equals (Uri);
			}
		}

		/// <summary>
		/// Returns at once; the result or failure reaches the caller only through the progress
		/// object.
		/// </summary>
		public void DownloadAsync (Uri uri, string destinationPath, DownloadProgress progress)
		{
			DownloadItem item = new DownloadItem (this, uri, destinationPath, progress);
			pool.RunThread 
				(new WaitCallback (DownloadInternal),
				 item);
		}
		
		public void DownloadPackageAsync (string stringUri, DownloadProgress progress)
		{
			Uri uri = new Uri (stringUri);
			string path = Path.Combine ("packages", uri.Host);

			DownloadAsync (uri, path, progress);
		}

		public void DownloadAsync (DownloadProgress progress)
		{
			Uri uri = new Uri (progress.Uri);
			DownloadAsync (uri, null, progress);
		}

		public DownloadProgress DownloadPackageAsync (string stringUri)
		{
			DownloadProgress progress = new DownloadProgress (stringUri);
			DownloadPackageAsync (stringUri, progress);
			return progress;
		}

		public void DownloadAsync (string stringUri, DownloadProgress progress)
		{
			Uri uri = new Uri (stringUri);
			DownloadAsync (uri, null, progress);
		}

		public DownloadProgress DownloadAsync (string uri)
		{
			DownloadProgress progress = new DownloadProgress (uri);
			DownloadAsync (uri, progress);
			return progress;
		}

		// If the uri is a local file, return its path.
		private string GetLocalFile (Uri uri)
		{
			if (uri.Scheme != "file")
				return null;

			if (File.Exists (uri.LocalPath))
				return uri.LocalPath;
			else
				throw new ZenException (GettextCatalog.GetString ("File not found: {0}"), 
							uri.LocalPath);
		}

		/// <summary>
		/// Pool entry point. It goes through Download so the retry loop runs. Exceptions are
		/// dropped here because Download has already failed the progress before rethrowing.
		/// </summary>
		private void DownloadInternal (object o) 
		{
			DownloadItem item = (DownloadItem) o;

			try {
				item.Cache.Download (item.Uri, item.Path, item.Progress);
			} catch (Exception) {}
		}

		private string DownloadInternal (Uri uri, string destinationPath, DownloadProgress progress)
		{
			// Local files are never copied into the cache: their path is returned directly with
			// cached set to false, and a missing file throws ZenException.
			string path = GetLocalFile (uri);
			if (path != null) {
				progress.Finish (path, false);
				return path;
			}

			// The using block disposes the entry after the scheme handler returns or throws.
			using (CacheInfo info = GetCacheInfo (uri, destinationPath)) {
				if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) {
					path = DownloadInternalHttp (uri, progress, info);
				} 
				else if (uri.Scheme == Uri.UriSchemeFtp) {
					path = DownloadInternalFtp (uri, progress, info);
				}
				else {
					throw new ZenException (String.Format (GettextCatalog.GetString("Unsupported uri: '{0}'"), uri.ToString ()));
				}
			}

			return path;
		}


		private string DownloadInternalFtp (Uri uri, DownloadProgress progress, CacheInfo info)
		{
			// Passive mode, no keep-alive, and the "http-timeout" preference turned from seconds
			// into milliseconds. FTP sends no range or conditional request.
			FtpWebRequest webRequest = (FtpWebRequest) WebRequest.Create (uri);
			webRequest.UsePassive = true;
			webRequest.KeepAlive = false;
			webRequest.Timeout = 1000*PreferenceManager.GetInteger ("http-timeout");
			webRequest.Method = WebRequestMethods.Ftp.DownloadFile;

			System.Net.IWebProxy proxy = WebProxy.GetProxy ();
			if (proxy != null)
				webRequest.Proxy = proxy;

			FtpWebResponse webResponse;

			try {
				webResponse = (FtpWebResponse) webRequest.GetResponse ();
			} catch (WebException e) {
				webResponse = e.Response as FtpWebResponse;
				if (webResponse != null)
					webResponse.Close ();
				info.Close ();
				throw e;
			}
			
			// An abort noticed after the response arrives discards the cache entry and returns
			// null instead of a path.
			if (progress.Status == ProgressStatus.Aborted) {
				log.InfoFormat ("Download of '{0}' aborted", uri);
				webResponse.Close ();

				info.Close ();
				info.Delete ();
				return null;
			}

			Stream response = new BufferedStream (webResponse.GetResponseStream ());
			// Opened with append false, so an FTP download always rewrites the content from the
			// start.
			Stream output = new BufferedStream (info.GetContentStream (false));
			Exception streamException = null;

			try {
				int streamReceived = 0;
				byte [] readBuf = new byte [ChunkSize];

				while (true) {
					if (progress.Status == ProgressStatus.Aborted) {
						log.InfoFormat ("Download of '{0}' aborted", uri);
						info.Close ();
						info.Delete ();
						return null;
					}

					int readLength;
					
					// Clamps the last read to the declared length. For ContentLength 20000 the
					// reads are 8192, 8192, then 3616.
					if (webResponse.ContentLength > 0 && streamReceived + ChunkSize > (int) webResponse.ContentLength) {
						readLength = (int) webResponse.ContentLength - streamReceived;
					}
					else {
						readLength = ChunkSize;
					}

					int read = response.Read (readBuf, 0, readLength);
					if (read == 0) 
						break;
					
					streamReceived += read;
					output.Write (readBuf, 0, read);

					// This update can be wonky if the file we are adding
					// to the cache is partially there already.  It doesn't
					// begin at offset 0.
					progress.UpdateBytes ((int) info.ActualLength);

					if (webResponse.ContentLength == streamReceived)
						break;
				}
			} catch (IOException e) {
				streamException = e;
			}
			
			output.Flush ();
			response.Close ();

			info.Save ();
			

			if (streamException != null) {
				webResponse.Close ();
				throw streamException;
			}

			log.Info (String.Format ("Successfully retrieved {0}", uri));
			progress.Finish (info.ContentFilePath, false);

			webResponse.Close ();
			
			return info.ContentFilePath;
		}

		private string DownloadInternalHttp (Uri uri, DownloadProgress progress, CacheInfo info)
		{
			if (forceCache && info.IsComplete) {
				log.Info ("Forcing cached data for " + uri);
				info.Close ();
				progress.Finish (info.ContentFilePath, true,
						 info.Headers);
				return info.ContentFilePath;
			}

			// Set only when a byte range is requested; combined with a 206 reply it decides
			// appending.
			bool isResume = false;

			HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create (uri);
			webRequest.PreAuthenticate = preauth;
			webRequest.KeepAlive = false;
			webRequest.Credentials = this;
			webRequest.Timeout = 1000*PreferenceManager.GetInteger ("http-timeout");

			IWebProxy proxy = WebProxy.GetProxy ();
			if (proxy != null)
				webRequest.Proxy = proxy;

			// Asks for gzip; a gzip reply is decoded below before it is written to the cache.
			webRequest.Headers.Add ("Accept-Encoding", "gzip");

			// Must do this after we contructed the web request, as this overrides
			// anything in webRequest.Headers, so it must be done last.
			if (requestHeaders != null) {
				webRequest.Headers.Add (requestHeaders);
			}

			// Check if this is a continuation of a previously downloaded, 
			// incomplete file.
			if (!info.IsComplete && !info.IsCompressed && 
			    info.ActualLength < info.ExpectedLength && 
			    info.ActualLength > 0) {
				isResume = true;
				webRequest.AddRange ((int) info.ActualLength, (int) info.ExpectedLength);
			}

			// If the file has previously been completely downloaded, tell the server about
			// it so that we don't have to resend the file if it hasn't changed.
			if (info.Headers != null && info.IsComplete) {
				// These headers let the server answer 304 instead of resending the body.
				if (info.Headers ["Last-Modified"] != null) {
					log.Info (String.Format ("Using Last-Modified: {0}",
								 info.Headers ["Last-Modified"]));
					webRequest.IfModifiedSince = 
						DateTime.Parse (info.Headers ["Last-Modified"]);
				}

				if (info.Headers ["ETag"] != null) {
					log.Info (String.Format("Using ETag: {0}",
								info.Headers ["ETag"]));
					webRequest.Headers.Add ("If-None-Match", 
								info.Headers ["ETag"]);
				}
			}

			HttpWebResponse webResponse; 
			try {
				webResponse = (HttpWebResponse) webRequest.GetResponse ();
			} catch (WebException e) {
				webResponse = e.Response as HttpWebResponse;
				// HttpWebRequest raises a 304 as a WebException. The cached path is returned with
				// cached set to true and the new response headers, while the stored headers stay
				// unchanged.
				if (webResponse != null && webResponse.StatusCode == HttpStatusCode.NotModified) {
					log.Info (String.Format ("Using cached content for {0}", uri));
					info.Close ();
					progress.Finish (info.ContentFilePath, true,
							 webResponse.Headers);
					webResponse.Close ();
					return info.ContentFilePath;
				}

				if (webResponse != null)
					webResponse.Close ();

				// Other failures close any response and propagate to the retry loop in Download.
				throw e;
			}

			if (progress.Status == ProgressStatus.Aborted) {
				log.InfoFormat ("Download of '{0}' aborted", uri);
				webResponse.Close ();

				info.Close ();
				info.Delete ();
				return null;
			}

			bool appendResponse = false;

			// Partial content coming from the server.
			if (isResume) {
				// Appending needs both a range request and a 206 reply. A plain 200 carries the
				// whole body, so the file is rewritten from the start.
				if (webResponse.StatusCode == HttpStatusCode.PartialContent) {
					appendResponse = true;
				}
			}

			Stream response = new BufferedStream (webResponse.GetResponseStream ());

			bool isDecoding = false;
			if (webResponse.Headers ["Content-Encoding"] != null) {
				string contentEncoding = webResponse.Headers ["Content-Encoding"].ToLower().Trim();
				// Only an encoding of exactly "gzip", after lowercasing and trimming, is decoded;
				// any other encoding is stored as received.
				if (contentEncoding == "gzip") {
					response = new ICSharpCode.SharpZipLib.GZip.GZipInputStream 
						(response);
					isDecoding = true;
					log.Info (String.Format ("Got a compressed stream for {0}", uri));
				}
			} 

			info.IsCompressed = isDecoding;

			// When appending, the original expected length and headers describe the whole file and
			// are kept.
			if (!appendResponse) {
				info.ExpectedLength = (int) webResponse.ContentLength;
				info.Headers = webResponse.Headers;
			} 

			// A little annoying but no other way to get at it.
			if (info.ExpectedLength < 0) {
				progress.TotalBytes = 0;
			} else {
				progress.TotalBytes = (int) info.ExpectedLength;
			}

			Exception streamException = null;

			Stream output = new BufferedStream (info.GetContentStream (appendResponse));
			
			uint numDownloaded;
			try {
				// Starts from the bytes already in the entry, so a resumed download reports
				// progress across the whole file.
				numDownloaded = (uint) info.ActualLength;
				int streamReceived = 0;
				byte [] readBuf = new byte [ChunkSize];

				while (true) {
					if (progress.Status == ProgressStatus.Aborted) {
						log.InfoFormat ("Download of '{0}' aborted", uri);
						info.Close ();
						info.Delete ();
						return null;
					}

					int readLength;
					
					// No clamp while decoding, since ContentLength counts compressed bytes but
					// reads return decompressed ones.
					if (webResponse.ContentLength > 0 && streamReceived + ChunkSize > (int) webResponse.ContentLength && !isDecoding) {
						readLength = (int) webResponse.ContentLength - streamReceived;
					}
					else {
						readLength = ChunkSize;
					}

					int read = response.Read (readBuf, 0, readLength);
					if (read == 0) 
						break;
					
					streamReceived += read;
					numDownloaded += (uint) read;
					output.Write (readBuf, 0, read);

					// This update can be wonky if the file we are adding
					// to the cache is partially there already.  It doesn't
					// begin at offset 0.
					if (!isDecoding) {
						progress.UpdateBytes ((int)numDownloaded);
					}

					// While decoding, only a read of 0 ends the loop, for the same reason.
					if (!isDecoding && 
					    webResponse.ContentLength == streamReceived)
						break;
				}

				if (isDecoding) {
					// Flushes so the buffered bytes reach the content stream before its length is
					// taken as the uncompressed expected length.
					output.Flush ();
					// Update the expected length to reflect the 
					// uncompresed stream.
					info.ExpectedLength = info.ActualLength;
				}
			} catch (IOException e) {
				streamException = e;
			}

			output.Flush ();
			response.Close ();

			// Saving after a failed stream records the partial length, which lets a later attempt
			// request the missing range.
			info.Save ();

			if (streamException != null) {
				webResponse.Close ();
				throw streamException;
			}

			log.Info (String.Format ("Successfully retrieved {0}", uri));
			// cached is false here because new bytes came from the server.
			progress.Finish (info.ContentFilePath, false,
					 webResponse.Headers);
			webResponse.Close ();

			return info.ContentFilePath;
		}

		public string Download (string uri)
		{
			// Creates its own progress, so the caller sees only the returned path or the rethrown
			// exception.
			DownloadProgress progress = new DownloadProgress (uri);
			return Download (uri, progress);
		}
	}
}
