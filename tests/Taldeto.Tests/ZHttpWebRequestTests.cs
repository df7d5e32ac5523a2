/*
 * Serves one deflate-encoded response from a local HttpListener and checks that ZHttpWebRequest
 * returns the decoded text for a zhttp URI.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Taldeto.Tests
{
	public class ZHttpWebRequestTests
	{
		[Fact]
		public void ADeflateBodyIsDecoded ()
		{
			// Random.Next excludes its upper bound, so the port is between 20000 and 29999.
			int port = new Random ().Next (20000, 30000);
			HttpListener server = new HttpListener ();
			server.Prefixes.Add ("http://127.0.0.1:" + port + "/");
			server.Start ();
			// The listener task handles only one GetContext call, so only one request gets an
			// answer.
			Task.Run (() => {
				HttpListenerResponse r = server.GetContext ().Response;
				r.AddHeader ("Content-Encoding", "deflate");
				byte [] body = { 0x78, 0x9c, 0xcb, 0x48, 0xcd, 0xc9, 0xc9, 0x07, 0x00, 0x06, 0x2c, 0x02, 0x15 };	// "hello", zlib
				r.OutputStream.Write (body, 0, body.Length);
				r.Close ();
			});
			try {
				// The request type is looked up by name and built through its Uri constructor.
				Type t = typeof (Novell.Talsario.Taldeto.Daemon).Assembly.GetType ("Novell.Talsario.Taldeto.ZHttpWebRequest");
				WebRequest request = (WebRequest) Activator.CreateInstance (t, new Uri ("zhttp://127.0.0.1:" + port + "/x"));
				using (StreamReader reader = new StreamReader (request.GetResponse ().GetResponseStream ()))
					Assert.Equal ("hello", reader.ReadToEnd ());
			} finally {
				server.Close ();
			}
		}
	}
}
