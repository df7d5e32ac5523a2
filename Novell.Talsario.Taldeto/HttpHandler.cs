using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

using Mono.Unix;

namespace Novell.Talsario.Taldeto {

	/// <summary>
	/// Reads one HTTP request from the stream and passes it to the most specific registered
	/// handler.
	/// </summary>
	class HttpHandler : MarshalByRefObject {

		/// <summary>
		/// Shared by every handler, so AddRewrite affects all later requests.
		/// </summary>
		static Hashtable rewrites = new Hashtable ();
		
		// The HTTP version we're speaking.  Only set after we've parsed the
                // request line
		protected Version version = HttpVersion.Version11;

		// The socket or file or whatever's serving as the communication between
                // us and our client
		protected Stream stream;

                // A partial path->handler mapping.  If there's not exact match, we
		// try a shorter substring.
		protected Hashtable handlers;

		// If we don't get a match, the last HttpHandler gets a crack
                // at it if one is specified
                protected HttpHandlerDelegate default_handler;

		// data from the requests line
		protected string method;
		protected string raw_url; // the entire requested url
		protected string requested_uri;
		protected string query_string;

		// Headers.  We only kick back valid ones
		protected Hashtable request_headers;

		// Body of request
		protected MemoryStream request_body;

		// Did we get a body to send?  Determines whether
		// or not we send an additional blank line between the headers
		// and the body, as according to standard
		protected bool BodySent;

		// Supported HTTP methods (Request Types)
		private readonly string [] supported_http_methods = { "GET", "HEAD", "POST" };

		// As an internal state machine for reading from the network
		enum ServerState { RequestLine, Headers, Body, Finished };

		// Holds a reference to our managed delegate.
                public HttpHandlerDelegate handler_delegate;

		//
		// Constructor / Initialization
		//

		public HttpHandler (Stream stream)
		{
			this.stream = stream;
			request_body = new MemoryStream ();
			handlers = new Hashtable ();
		}

		public HttpHandlerDelegate DefaultHandler {
			get { return default_handler; }
			set { default_handler = value; }
		}

		//
		// Public accessors
		//

		public string Version {
			get { return version.ToString (); }
		}

		public string Method {
			get { return method; }
		}

		public string RawUrl {
			get { return requested_uri; }
		}

		public string RequestedUri {
			get { return requested_uri; }
		}

		public string QueryString {
			get { return query_string; }
		}

		public MemoryStream RequestBody {
			get { return request_body; }
		}

		public Hashtable RequestHeaders {
			get { return request_headers; }
		}

		//
		// Utility methods
		//

		static void WriteString (Stream stream, string str)
		{
			Encoding encoding = Encoding.UTF8;
			try {
				// GetByteCount matches the length of the array GetBytes returns.
				stream.Write (encoding.GetBytes (str), 0, encoding.GetByteCount (str));
			} catch (SocketException) {
				Console.WriteLine (GettextCatalog.GetString ("Client closed socket while trying to respond"));
			}
		}

		// Initializes method, url, query string, version, and an error status code if appropriate
		bool ParseRequestLine (string request_line)
		{
			// Needs exactly three words. "GET /a HTTP/1.1" passes. A double space makes an empty
			// word and gets 400.
			string [] words = request_line.Split (' ');
			if (words.Length != 3) {
				SendStatus (HttpStatusCode.BadRequest);
				return false;
			}

			// Case-sensitive, so "get" gets 501.
			if (Array.IndexOf (supported_http_methods, words [0]) == -1) {
				SendStatus (HttpStatusCode.NotImplemented);
				return false;
			}

			if (words [2] == "HTTP/1.0") {
				version = HttpVersion.Version10;
			} else if (words [2] == "HTTP/1.1") {
				version = HttpVersion.Version11;
			} else {
				SendStatus (HttpStatusCode.HttpVersionNotSupported);
				return false;
			}

			// Passed all tests: record the method, and raw url
			method = words [0];
			raw_url = words [1];

			// Split into the file name and the query
			int i = raw_url.IndexOf ('?');
			// "/taldeto/RPC2?x=1" gives uri "/taldeto/RPC2" and query "x=1". A URL starting with
			// '?' is kept whole.
			if (i > 0) {
				requested_uri = raw_url.Substring (0, i);
				query_string = raw_url.Substring (i + 1);
			} else {
				requested_uri = raw_url;
				query_string = "";
			}

			// Exact match on the path without its query. Only one rewrite is applied; targets are
			// not looked up again.
			string rewritten_uri = (string) rewrites [requested_uri];
			if (rewritten_uri != null) {
				requested_uri = rewritten_uri;
			}

			return true;
		}

		// Parse the name of the header, and any value associated with it.  Doesn't
		// do much syntax checking at all.
		bool ParseHeader (string header)
		{
			// Split at the first ':', so "Host: a:80" keeps the value "a:80".
			string [] nv_pair = header.Split (new char [] { ':' }, 2);

			if (nv_pair.Length != 2) {
				SendStatus (HttpStatusCode.BadRequest);
				return false;
			}

			// X-Local from the network is dropped, in any case, so only code that fills
			// request_headers directly can set it.
			if (String.Compare (nv_pair [0], "X-Local", true) == 0) {
				return true;
			}
                        
			if (request_headers == null) {
				// Names are case-insensitive. A repeated header keeps its last value.
				request_headers = new Hashtable (StringComparer.OrdinalIgnoreCase);
			}

			request_headers [nv_pair [0]] = nv_pair [1].Trim ();
			return true;
		}

		public virtual void Flush ()
		{
			try {
				stream.Flush ();
			} catch (Exception) { }
		}

		/// <summary>
		/// Every status line announces Connection: close; Done ends the connection.
		/// </summary>
		public virtual void SendStatus (int code, string description)
		{
			WriteString (stream, String.Format ("HTTP/{0} {1} {2}\r\n", version,
							    code, description));
			WriteString (stream, "Connection: close\r\n");
		}

		/// <summary>
		/// The reason phrase is the enum name, e.g. "NotFound".
		/// </summary>
		public void SendStatus (HttpStatusCode status)
		{
			SendStatus ((int) status, status.ToString ());
		}

		public virtual void SendHeader (string name, string value)
		{
			WriteString (stream, String.Format ("{0}: {1}\r\n", name, value));
		}

		public virtual void SendBody (byte [] data, int length)
		{
			// The blank line ends the headers. A header sent after the first body chunk lands in
			// the body.
			if (!BodySent) {
				WriteString (stream, "\r\n");
				BodySent = true;
			}
			try {
				stream.Write (data, 0, length);
			} catch (SocketException) {
				Console.WriteLine (GettextCatalog.GetString ("Client closed socket while trying to respond"));
			}
		}

		public virtual void Done ()
		{
			stream.Close ();
		}

		// Reads characters until it hits a standard line separator. Probably
                // less than optimal, but it works well enough
                // Note that we can't use TextReader.ReadLine because that reads
                // the stream to its internal buffer, more than the actual
                // passed-in line.
                string ReadLine (BinaryReader reader)
                {
                        // Reads in the BinaryReader's encoding. A lone CR is kept with the next
                        // char. End of stream throws EndOfStreamException.
                        StringBuilder builder = new StringBuilder ();
                        while (true)
                        {
                                char c = reader.ReadChar ();
                                if (c == '\n') 
                                {
                                        return builder.ToString ();
                                }
                                if (c == '\r') 
                                {
                                        char next = reader.ReadChar ();
                                        if (next == '\n') 
                                        {
                                                return builder.ToString ();
                                        }
                                        builder.Append (c);
                                        builder.Append (next);
                                        continue;
                                }
                                builder.Append (c);
                        }
                }

		// Most common case - we got a socket or something.  Can
		// be overriden to provide crippled versions
		public virtual void Process ()
		{
			// br is not closed, because closing a BinaryReader closes the stream, which Done owns.
			BinaryReader br = new BinaryReader (stream);

			ServerState state = ServerState.RequestLine;

			// Read the entire request using the state machine enumerated
                        // above.  Folded header lines are joined to the header
                        // they continue.

			while (state != ServerState.Finished) {
		  		switch (state) {
					case ServerState.RequestLine:
						// parse the OP
						string request_line = ReadLine (br);
						if (!ParseRequestLine (request_line)) {
							Done ();
							return;
						}
						state = ServerState.Headers;
						break;
					case ServerState.Headers:
						// parse each header
						string header = ReadLine (br);
						// A line starting with a space or tab continues the previous header,
						// joined by one space. The line read ahead becomes the next header.
						while (header != "") {
							StringBuilder sb = new StringBuilder (header);
							string subheader = ReadLine (br);
							while (subheader.Length > 0 &&
							       (subheader [0] == ' ' ||
								subheader [0] == '\t')) {
								sb.Append (" ");
								sb.Append (subheader.TrimStart (new char [] { ' ', '\t' }));
								subheader = ReadLine (br);
							}

							if (!ParseHeader (sb.ToString ())) {
								Done ();
								return;
							}
							header = subheader;
						}

						// Respond to "Expect: 100-continue" headers
						// See RFC 2616.8.2.3
						if (method == "POST" && version == HttpVersion.Version11 &&
						    GetRequestHeader ("Expect") == "100-continue") {
							WriteString (stream, "HTTP/1.1 100 Continue\r\n\r\n");
						}

						// Go into the body-reading phase ONLY if we're doing a post
						if (method == "POST") {
							state = ServerState.Body;
						} else {
							state = ServerState.Finished;
						}
								
						break;
					case ServerState.Body:
						// Read exactly as much as the content-length says
						if (request_headers == null || !request_headers.Contains ("Content-Length")) {
							SendStatus (HttpStatusCode.LengthRequired);
							Done ();
							return;
						}
						// A non-numeric value throws. A negative value reads no body.
						int count = Convert.ToInt32 ((string) request_headers ["Content-Length"]);

						while (count > 0) {
							Byte [] data = new Byte [4096];
							int len = Math.Min (count, 4096);
							// Reads may be short. Stops early at end of stream, leaving the body
							// shorter than the header said.
							int n = br.Read (data, 0, len);
							if (n <= 0)
								break;
							request_body.Write (data, 0, n);
							count -= n;
						}

						state = ServerState.Finished;
					break;
				}
			}

			// Fetch & Execute the appropriate handler function with our data.
			HttpHandlerDelegate handler = GetHandler (requested_uri);
			if (handler != null) {
				handler (this);
			} else if (default_handler != null) {
				default_handler (this);
			} else {
				// No handler and no default handler.  Send a 404.
				SendStatus (HttpStatusCode.NotFound);
				// Handlers that are found are left to call Done themselves.
				Done ();
			}
		}

		// Lookup the delegate finding *the most specific match* from among
                // our handlers - so /taldeto is the default, but /taldeto/RPC2 will chose
                // it for requests on that resource
		protected HttpHandlerDelegate GetHandler (string path)
		{
			if (path == null) {
				return null;
			}
			// A '?' can still arrive through a rewrite target or a URL starting with '?'.
			int idx = path.IndexOf ("?");
			string key;
			if (idx == -1) {
				key = path;
			} else {
				key = path.Substring (0, idx);
			}

			// "/taldeto/RPC2/x" tries itself, then "/taldeto/RPC2", "/taldeto" and "". "/" matches
			// only the exact path "/".
			do {
				if (handlers.Contains (key)) {
					return (HttpHandlerDelegate) handlers [key];
				}
				idx = key.LastIndexOf ("/");
				if (idx != -1) {
					key = key.Substring (0, idx);
				}
			} while (idx != -1);

			return null;
		}

		public void AddHandler (string path, HttpHandlerDelegate handler)
		{
			// Replaces any handler for the same path. Paths are case-sensitive.
			handlers [path] = handler;
		}

		public static void AddRewrite (string path, string newPath)
		{
			rewrites [path] = newPath;
		}

		public string GetRequestHeader (string name)
		{
			if (request_headers == null) {
				return null;
			}
			if (request_headers.Contains (name)) {
				// Lookup follows the comparer of whichever table was created, which may be
				// case-sensitive.
				return request_headers [name].ToString ();
			}
			return null;
		}
	}
}
