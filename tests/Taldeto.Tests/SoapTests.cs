using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// The SOAP methods of the Remote module over TCP, called as a management server calls them:
	/// on 127.0.0.1 at the remote port, logged in by Digest as the device id and secret.
	/// </summary>
	[Collection ("daemon")]
	public class SoapTests : IDisposable
	{
		const int Port = 5510;
		static readonly string Url = "http://127.0.0.1:" + Port + "/taldeto/Server.asmx";

		Daemon daemon;

		public SoapTests (Daemon daemon)
		{
			this.daemon = daemon;
			daemon.Start ();
			daemon.Rug ("set-prefs", "remote-port", Port.ToString ());
			daemon.Rug ("set-prefs", "bind-ip", "127.0.0.1");
			daemon.Rug ("set-prefs", "remote-enabled", "true");
			if (!Listening ())
				daemon.Restart ();
		}

		// The preferences go back to their defaults; the running daemon keeps listening until it restarts.
		public void Dispose ()
		{
			daemon.Start ();
			daemon.Rug ("set-prefs", "remote-enabled", "false");
			daemon.Rug ("set-prefs", "bind-ip", "\"\"");
			daemon.Rug ("set-prefs", "remote-port", "5505");
		}

		static NetworkCredential Device {
			get { return new NetworkCredential (File.ReadAllText ("/etc/taldeto/deviceid").Trim (), File.ReadAllText ("/etc/taldeto/secret").Trim ()); }
		}

		static string Envelope (string method, string parameters)
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
				"<" + method + " xmlns=\"http://tempuri.org/\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>";
		}

		/// <summary>
		/// Calls a method of Server.asmx; returns the status and sets the answer's body.
		/// </summary>
		static HttpStatusCode Call (string method, string parameters, ICredentials credentials, out string answer)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (Url);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.Headers ["SOAPAction"] = "\"http://tempuri.org/" + method + "\"";
			request.Credentials = credentials;
			byte [] body = Encoding.UTF8.GetBytes (Envelope (method, parameters));
			using (Stream s = request.GetRequestStream ())
				s.Write (body, 0, body.Length);

			HttpWebResponse response;
			try {
				response = (HttpWebResponse) request.GetResponse ();
			} catch (WebException e) when (e.Response != null) {
				response = (HttpWebResponse) e.Response;
			}
			using (response) {
				answer = new StreamReader (response.GetResponseStream ()).ReadToEnd ();
				return response.StatusCode;
			}
		}

		/// <summary>
		/// Sends a request exactly as written; returns the whole answer, or null if nothing answers.
		/// </summary>
		static string Send (string request)
		{
			try {
				using (TcpClient client = new TcpClient ("127.0.0.1", Port)) {
					byte [] data = Encoding.UTF8.GetBytes (request);
					client.GetStream ().Write (data, 0, data.Length);
					return new StreamReader (client.GetStream ()).ReadToEnd ();
				}
			} catch (SocketException) {
				return null;
			} catch (IOException) {
				return null;
			}
		}

		// Paths outside /taldeto get the daemon's own 403.
		bool Listening ()
		{
			string answer = daemon.IsRunning ? Send ("GET / HTTP/1.0\r\n\r\n") : null;
			return answer != null && answer.StartsWith ("HTTP/1.0 403 Forbidden\r\n");
		}

		[Fact]
		public void PingAnswersPongToTheDeviceOnlyAndTheWsdlToAnyone ()
		{
			string answer;
			Assert.Equal (HttpStatusCode.OK, Call ("Ping", "", Device, out answer));
			Assert.Contains ("<PingResult>pong</PingResult>", answer);

			Assert.Equal (HttpStatusCode.Unauthorized, Call ("Ping", "", null, out answer));
			Assert.Equal (HttpStatusCode.Unauthorized, Call ("Ping", "", new NetworkCredential (Device.UserName, "wrong"), out answer));

			using (WebClient web = new WebClient ())
				Assert.Contains ("<wsdl:operation name=\"DeviceRestart\">", web.DownloadString (Url + "?wsdl"));
		}

		[Fact]
		public void RefreshServiceFaultsWithoutATalsarioService ()
		{
			string answer;
			Assert.Equal (HttpStatusCode.InternalServerError, Call ("RefreshService", "<id>x</id><capabilities/>", Device, out answer));
			Assert.Contains ("No service of type 'talsario' was found.", answer);
		}

		[Fact]
		public void RefreshServiceRefreshesAMountedTalsarioService ()
		{
			daemon.Rug ("set-prefs", "require-verified-certs", "false");
			IServiceManager services = Daemon.Activate<IServiceManager> ("IServiceManager");
			using (ManagementServer server = new ManagementServer ()) {
				IProgress mount = services.Mount (services.LookupServiceType ("talsario"), server.Uri, new Hashtable ());
				Daemon.WaitUntil (() => mount.IsStopped, "the mount");
				try {
					string answer;
					Assert.Equal (HttpStatusCode.OK, Call ("RefreshService", "<id>x</id><capabilities/>", Device, out answer));
					// The refresh goes on after the answer; it must end before the unmount.
					Daemon.WaitUntil (() => !services.IsRefreshing, "the refresh");
					Assert.Equal (HttpStatusCode.InternalServerError,
						      Call ("RefreshService", "<id>x</id><capabilities><string>no-such-capability</string></capabilities>", Device, out answer));
				} finally {
					services.Unmount (server.Uri);
					daemon.Rug ("set-prefs", "require-verified-certs", "true");
				}
			}
		}

		[Theory]
		[InlineData ("DeviceShutdown", "-h")]
		[InlineData ("DeviceRestart", "-r")]
		public void DeviceShutdownAndRestartRunShutdownAndStopTheDaemon (string method, string flag)
		{
			string script = Path.GetTempFileName ();
			string args = script + ".args";
			File.WriteAllText (script, "#!/bin/sh\necho \"$@\" > " + args + "\n");
			Run.Program ("chmod", "755 " + script);
			daemon.Rug ("set-prefs", "device-shutdown-delay", "3");
			daemon.Stop ();
			try {
				// Only this daemon, in its own mount namespace, runs the script as /sbin/shutdown.
				ProcessStartInfo info = new ProcessStartInfo ("unshare", "-m sh -c 'mount --bind " + script +
					" /sbin/shutdown && exec /usr/sbin/taldeto > /dev/null 2>&1'");
				info.UseShellExecute = false;
				Process.Start (info).Dispose ();
				Daemon.WaitUntil (Listening, "the daemon in its own mount namespace");
				int pid = daemon.Pid;

				string answer;
				try {
					Call (method, "<force>false</force>", Device, out answer);
				} catch (WebException) {
					// The daemon may end before it answers.
				}
				Daemon.WaitUntil (() => !Directory.Exists ("/proc/" + pid) && File.Exists (args), "the daemon to stop");
				Assert.Equal (flag + " +3", File.ReadAllText (args).Trim ());
			} finally {
				daemon.Start ();
				daemon.Rug ("set-prefs", "device-shutdown-delay", "1");
				File.Delete (script);
				File.Delete (args);
			}
		}

		// Digest as the device is the only way in over TCP: a local user's X-Local header, in any
		// case, is dropped, and lower-case header names are read like any others.
		[Fact]
		public void ATcpCallerCannotClaimALocalUser ()
		{
			byte [] body = Encoding.UTF8.GetBytes (Envelope ("Ping", ""));
			string answer = Send ("POST /taldeto/Server.asmx HTTP/1.1\r\nhost: 127.0.0.1\r\ncontent-type: text/xml; charset=utf-8\r\n" +
				"soapaction: \"http://tempuri.org/Ping\"\r\nx-local: root\r\ncontent-length: " + body.Length + "\r\n\r\n" + Encoding.UTF8.GetString (body));
			Assert.StartsWith ("HTTP/1.1 401 Unauthorized\r\n", answer);
		}
	}
}
