/*
 * Adapts an HttpHandler to ASP.NET hosting so that HttpRuntime can process its request.
 * ProcessRequest hands this object to HttpRuntime, which pulls the URL, verb, headers and
 * preloaded body from the handler through the Get overrides and pushes status, headers and body
 * back through the Send overrides. Paths are resolved against the ApplicationHost's virtual and
 * physical paths. FlushResponse with finalFlush tells the handler the response is done, and
 * EndOfRequest raises EndOfRequestEvent.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;
using System.Collections;

namespace Novell.Talsario.Taldeto
{
	internal class RcdWorkerRequest : SimpleWorkerRequest
	{
		private HttpHandler handler;
		private ApplicationHost host;

		private string[][] unknownHeaders;

		public event EndOfRequestHandler EndOfRequestEvent;
		
		/// <summary>
		/// The base constructor gets the host's virtual and physical paths, an empty page and no
		/// query or output writer; every request-specific value is overridden below to come from
		/// the handler.
		/// </summary>
		public RcdWorkerRequest(HttpHandler handler, ApplicationHost host) :
			base(host.VPath, host.Path, "", null, null)
		{
			this.handler = handler;
			this.host = host;
		}

		public void ProcessRequest()
		{
			HttpRuntime.ProcessRequest(this);
		}

		public override void CloseConnection()
		{
		}

		public override void FlushResponse (bool finalFlush)
		{
			handler.Flush ();
			if (finalFlush)
				handler.Done ();
		}

		public override string GetRawUrl ()
		{
			return handler.RawUrl;
		}

		public override string GetUriPath ()
		{
			string uri = handler.RequestedUri;

			// Cuts everything from the first slash after the last dot, treating it as trailing
			// path info: "/app/page.aspx/extra" has its last dot at 9 and the next slash at 14,
			// giving "/app/page.aspx". With no dot, index_a is 0 and the URI is returned whole;
			// with no slash after the dot, IndexOf gives -1 and the URI is also kept.
			int index_e = uri.LastIndexOf ('.');
			int index_a = (index_e == -1) ? 0 : uri.IndexOf ('/', index_e);

			if (index_e > 0 && index_a > 0)
				uri = uri.Substring (0, index_a);

			return uri;
		}

		public override string GetFilePath ()
		{
			return handler.RequestedUri;
		}

		public override string GetFilePathTranslated ()
		{
			return MapPath (GetFilePath ());
		}

		public override string GetAppPath ()
		{
			return host.VPath;
		}

		public override string GetAppPathTranslated ()
		{
			return host.Path;
		}

		public override string MapPath (string path)
		{
			// Only the leading application path is mapped; a root "/" keeps the slash after it.
			string app = GetAppPath ();
			if (!path.StartsWith (app))
				return path;
			// Example: app "/foo/" and path "/foo/bar" trim to "/foo", length 4, so the result is
			// host.Path + "/bar"; a path outside the app is returned unmapped.
			return GetAppPathTranslated () + path.Substring (app.TrimEnd ('/').Length);
		}

		public override string GetHttpVersion ()
		{
			return handler.Version;
		}

		public override string GetLocalAddress ()
		{
			return Dns.GetHostName ();
		}

		public override int GetLocalPort ()
		{
			return PreferenceManager.GetInteger ("remote-port");
		}

		public override string GetRemoteAddress ()
		{
			return "";
		}

		public override int GetRemotePort ()
		{
			return 0;
		}

		public override string GetQueryString ()
		{
			return handler.QueryString;
		}

		public override bool IsClientConnected ()
		{
			return true;
		}

		/// <summary>
		/// Reporting the body as fully preloaded makes HttpRuntime take it all from
		/// GetPreloadedEntityBody.
		/// </summary>
		public override bool IsEntireEntityBodyIsPreloaded ()
		{
			return true;
		}

		public override byte[] GetPreloadedEntityBody ()
		{
			return handler.RequestBody.ToArray ();
		}

		public override string GetUnknownRequestHeader (string name)
		{
			return handler.GetRequestHeader (name);
		}

		public override string GetKnownRequestHeader (int index)
		{
			string header = GetKnownRequestHeaderName (index);
			// The base class maps the index to a standard header name, which is then looked up by
			// name in the handler's headers like any other.
			return GetUnknownRequestHeader (header);
		}

		/// <summary>
		/// The result is cached after the first call, and headers whose names the base class knows
		/// are left out, since HttpRuntime reads those through GetKnownRequestHeader.
		/// </summary>
		public override string[][] GetUnknownRequestHeaders()
		{
			if (unknownHeaders != null)
				return unknownHeaders;

			Hashtable headers = handler.RequestHeaders;
			if (headers == null) {
				unknownHeaders = new string[0][];
			} else {
				ArrayList arr = new ArrayList();
				foreach (string key in headers.Keys) {
					if (GetKnownRequestHeaderIndex(key) < 0)
						arr.Add(new string[] {key, (string)headers[key]});
				}
				// When every header is known, unknownHeaders stays null, so null is returned and
				// the list is rebuilt on the next call.
				if (arr.Count > 0) {
					unknownHeaders = new string[arr.Count][];
					for (int i=0; i < arr.Count; i++) {
						unknownHeaders[i] = (string[]) arr[i];
					}
				}
			}
			return unknownHeaders;
		}

		public override string GetHttpVerbName()
		{
			return handler.Method;
		}

		public override string GetPathInfo()
		{
			return "";
		}

		public override void EndOfRequest()
		{
			if (EndOfRequestEvent != null)
				EndOfRequestEvent (this);
		}

		public override bool HeadersSent()
		{
			return true;
		}
		
		public override void SendResponseFromMemory (byte [] data, int length)
		{
			if (length <= 0) {
				return;
			}
			// Never sends more than the buffer holds: a requested length of 100 with a 64-byte
			// array sends 64 bytes, and zero or negative lengths send nothing.
			length = ((data.Length >= length) ? length : data.Length);
			handler.SendBody (data, length);
		}

		public override void SendStatus (int statusCode, string statusDescription)
		{
			handler.SendStatus(statusCode, statusDescription);
		}

		public override void SendUnknownResponseHeader (string name, string value)
		{
			handler.SendHeader (name, value);
		}

		public override void SendKnownResponseHeader (int index, string value)
		{
			string header = GetKnownResponseHeaderName (index);
			// Known response headers go out by name through the same path as unknown ones.
			SendUnknownResponseHeader (header, value);
		}

		public override void SendCalculatedContentLength (int contentLength)
		{
			SendUnknownResponseHeader ("Content-Length", contentLength.ToString ());
		}
	}
}
