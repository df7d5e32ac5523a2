using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

using Mono.Unix;

namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// Serves a raw local socket. No request line or headers are read, every request is a POST to
	/// rpcUrl, and only body bytes go back.
	/// </summary>
	class CrippledHttpHandler : HttpHandler {

		const string rpcUrl = "/taldeto/RPC2";
		
		int uid;

		public CrippledHttpHandler (NetworkStream stream, int uid) : base (stream)
		{
                        this.uid = uid;
		}

		public override void SendStatus (int code, string description)
		{
			// Ignore (but don't error out)
		}

		public override void SendHeader (string name, string value)
		{
			// Ignore
		}

		public override void SendBody (byte [] data, int length)
		{
			// Set without writing the blank line, since no headers were sent before it.
			BodySent = true;
			try {
				stream.Write (data, 0, length);
			} catch (SocketException) {
				Console.WriteLine (GettextCatalog.GetString ("Client closed socket while trying to respond"));
			}
		}
		
		public override void Process ()
		{
			byte [] buffer = new byte [4096];

			// Create a post request
			method = "POST";
			raw_url = rpcUrl;
			requested_uri = rpcUrl;

			// X-Local is set from the connecting uid only. Headers from this stream are never
			// parsed.
			string username = IdentityManager.Instance.LookupUserName (uid);
			
                        if (request_headers == null) {
				request_headers = new Hashtable ();
                        }
                        // A uid without a user name gets no X-Local, so it has to log in.
                        if (username != null)
                                request_headers ["X-Local"] = username;

			// Pump the body from the socket until a read ends with a blank line
			int n;
			while (true) {
				// Only the last four bytes of each read are checked. The body must end with CR LF
				// CR LF in one read, or the peer must close.
				n = stream.Read (buffer, 0, 4096);
				if (n <= 0)
					break;
				request_body.Write (buffer, 0, n);
				if (n >= 4 && buffer [n - 4] == '\r' && buffer [n - 3] == '\n' &&
				    buffer [n - 2] == '\r' && buffer [n - 1] == '\n')
					break;
			}
			
			// Unlike the base class, no 404 is sent when no handler matches.
			HttpHandlerDelegate handler = GetHandler (requested_uri);
			
			if (handler != null) {
				handler (this);
			} else if (default_handler != null) {
				default_handler (this);
			}
		}
	}
}
