/*
 * Runs the management daemon process. Run parses the command line and sets up logging,
 * preferences, bundle and service registrations, trusted certificates and modules. It then exposes
 * remote objects over a Unix-socket remoting channel, and SOAP over HTTP on a Unix socket and,
 * when enabled, on TCP. Startup sits between ShutdownManager.Block and Allow. Afterwards Run
 * blocks on ShutdownManager.ResetEvent until a signal or another shutdown request sets it, then
 * removes the pid file and exits the process. Static fields hold the servers, the host and the
 * channel that the handlers share.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

using log4net;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Scheduling;

using Mono.Unix;
using Mono.Unix.Native;
using Mono.Security.Authenticode;
using Mono.Security.X509;

namespace Novell.Talsario.Taldeto
{
	public class Daemon
	{
        static readonly ILog log = LogManager.GetLogger(typeof(Daemon));

		/// <summary>
		/// RegisterOptions registers these Option-marked static fields and CommandLineParser.Parse
		/// in Run reads them. The second and third attribute arguments are the short and long flag
		/// names.
		/// </summary>
		[Option ("Don't daemonize", 'n', "no-daemon")]
		public static bool NoDaemonize;

		[Option ("Don't load any modules", 'm', "no-modules")]
		public static bool NoModules;

		[Option ("Don't load initial services", 's', "no-services")]
		public static bool NoServices;

		/// <summary>
		/// Set when the daemon starts again after a sleep. Run then skips cache expiry, loads sleep
		/// data and waits for services to mount, and clears the flag once that is done.
		/// </summary>
		[Option ("", "sleep-resume")]
		public static bool IsSleepResume;

		/// <summary>
		/// Guards Run against a second call in the same process, and is cleared only after the
		/// shutdown wait ends.
		/// </summary>
		private static bool running;
		private static readonly string PidFile = "/var/run/taldeto.pid";
		/// <summary>
		/// Created in Run. The TCP server always gets its handlers, but it only listens when the
		/// remote-enabled preference is true.
		/// </summary>
		private static TcpWebServer tcp_server;
		private static UnixWebServer unix_server;
		/// <summary>
		/// Shared by every WebServerHandler call, and assigned in Run before either web server
		/// starts.
		/// </summary>
		private static ApplicationHost host;
		/// <summary>
		/// Kept so OnShutdown can unregister it.
		/// </summary>
		private static IChannel remotingChannel;

		/// <summary>
		/// Native Linux prctl, used only by SetProcessName.
		/// </summary>
		[DllImport ("libc", CharSet=CharSet.Ansi)]
			static extern int prctl (int option, byte[] arg2, ulong arg3, ulong arg4, ulong arg5); 		

		internal static TcpWebServer TcpServer
		{
			get { return tcp_server; }
		}

		/// <summary>
		/// Raised once, near the end of startup, with a null sender. Handlers run on the thread
		/// that called Run.
		/// </summary>
		public static event EventHandler StartupCompleted;

        /// dispatch a SOAP http request to our ApplicationHost
		private static void WebServerHandler (HttpHandler handler)
		{
			// A new Worker per request, all sharing the one ApplicationHost.
			Worker w = new Worker (handler, host);
			w.Run ();
		}

		private static void DefaultHandler (HttpHandler handler)
		{
            // Every path that has no handler of its own is answered with 403 Forbidden and an
            // empty body.
            handler.SendStatus(HttpStatusCode.Forbidden);
            handler.SendHeader("Server", "TalsaRio Linux Management Daemon/" + BuildConfig.VERSION);
            handler.SendBody (new byte [0], 0);	// ends the headers
			handler.Done ();
		}

		private static void CreateChannelSinks ()
		{
			IServerChannelSinkProvider serverSinkProvider;

			// Full, so that calls may pass the daemon's own remote objects back to it.
			serverSinkProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full };
			// Incoming messages pass through the binary formatter first, then through the
			// authentication sink.
			serverSinkProvider.Next = new AuthServerSinkProvider ();

			Hashtable props = new Hashtable ();
			props ["path"] = "/var/run/taldeto/taldeto-remoting.socket";

			// Clients of this channel use the binary formatter, matching the server side.
			remotingChannel = new UnixChannel (props, new BinaryClientFormatterSinkProvider (), serverSinkProvider);

			ChannelServices.RegisterChannel (remotingChannel);
		}

		private static void RegisterRemotables ()
		{
			// The calling assembly is the one holding Run, so this registers the remote servers
			// declared in the daemon's own assembly.
			RegisterRemotables (Assembly.GetCallingAssembly ());
		}

		private static void RegisterRemotables (Assembly assembly)
		{
			foreach (Type t in assembly.GetTypes ()) {
				RemoteServerAttribute info;
				// Only an attribute declared on the type itself counts, since inherit is false,
				// and a type without one is skipped. Mode is SingleCall unless the attribute sets
				// it.
				info = (RemoteServerAttribute) Attribute.GetCustomAttribute (t, typeof (RemoteServerAttribute), false);
				if (info != null) {
					RemotingConfiguration.RegisterWellKnownServiceType (t, info.Location, info.Mode);
				}
			}
		}

		private static void RegisterRemotableObjects ()
		{
			// Publishes the one existing IdentityManager instance under the URI IIdentityManager,
			// so remote clients share it rather than getting new objects.
			RemotingServices.Marshal (IdentityManager.Instance, "IIdentityManager");
		}


		private static void DefaultExceptionHandler (Object o, UnhandledExceptionEventArgs args)
		{
			Exception e = (Exception) args.ExceptionObject;

			log.Error ("Unhandled Exception", e);
		}

        /// create a <see cref="PidFile">PidFile</see>
		private static void WritePid ()
		{
			// Overwrites any existing pid file with this process id.
			using (StreamWriter sw = new StreamWriter (PidFile)) {
				sw.Write (Syscall.getpid ().ToString ());
			}

			// Mode 0644: owner read/write, everyone else read only.
			Syscall.chmod (PidFile, FilePermissions.S_IRUSR |
				FilePermissions.S_IWUSR |
				FilePermissions.S_IRGRP |
				FilePermissions.S_IROTH);
		}

		private static void Handler (Signum sig)
		{
			log.Info ("Received signal " + sig);

			// SIGHUP restarts the daemon. SIGINT and SIGTERM, the other registered signals, shut
			// it down.
			if (sig == Signum.SIGHUP) {
				ShutdownManager.Restart (false);
				return;
			}

			ShutdownManager.Shutdown (false);
		}

		private static void RegisterOptions ()
		{
			// Must run before CommandLineParser.Parse, so the parser knows the Option fields of
			// Daemon and RemoteServerEnabledPref.
			CommandLineParser.AutoRegister (typeof (Daemon));
			CommandLineParser.AutoRegister (typeof (RemoteServerEnabledPref));
		}

		private static void OnShutdown (ShutdownType type)
		{
			try {
				// On sleep the remoting channel stays registered. Services are unloaded for every
				// shutdown type, and any exception is swallowed so shutdown goes on.
				if (type != ShutdownType.Sleep) {
					ChannelServices.UnregisterChannel (remotingChannel);
				}

				ServiceManager.UnloadServices ();
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Called for each module the ModuleLoader loads, giving its assembly the same
		/// remote-server and preference registration as the daemon itself. A failure in either step
		/// is logged and does not stop the other.
		/// </summary>
		private static void OnModuleLoaded (ModuleInfo info, Assembly assembly)
		{
			try {
				RegisterRemotables (assembly);
			} catch (Exception e) {
				log.Info ("Failed to register remote servers: " + e);
			}

			try {
				PreferenceManager.AutoregisterPreferences (assembly);
			} catch (Exception e) {
				log.Info ("Failed to register preferences: " + e);
			}
		}

		/// <summary>
		/// Extracts the base64 body between the BEGIN and END lines for the given type and decodes
		/// it. For type CERTIFICATE the header is 27 characters, so with the header at index 0 the
		/// body starts at index 27. Convert.FromBase64String ignores the line breaks inside the
		/// body.
		/// </summary>
		private static byte[] PEM (string type, byte[] data)
		{
			// Cannot decode a spec if its DER encoded!
			int loc;
			string pem = Encoding.ASCII.GetString (data);

			string header = String.Format ("-----BEGIN {0}-----", type);
			string footer = String.Format ("-----END {0}-----", type);

			int start = pem.IndexOf (header);
			loc = start + header.Length;
			int end = start < 0 ? -1 : pem.IndexOf (footer, loc);
			// Without the header and footer it is no PEM; the caller then imports nothing.
			if (end < 0)
				return null;
			string s = pem.Substring (loc, (end - loc));
			return Convert.FromBase64String (s);
		}

		/// <summary>
		/// Imports every certificate found in the file into the local machine trusted root store.
		/// The parser is chosen by file extension, compared without regard to case through ToUpper.
		/// </summary>
		private static void LoadCertificatesFromFile (string filename)
		{
			X509Store store = X509StoreManager.LocalMachine.TrustedRoot;
			X509Certificate cert = null;

			switch (Path.GetExtension (filename).ToUpper ()) {
			case ".P7B":
			case ".SPC":
				SoftwarePublisherCertificate spc =
				    SoftwarePublisherCertificate.CreateFromFile (filename);
				foreach (X509Certificate c in spc.Certificates) {
					store.Import (c);
				}
				spc = null;
				break;
			case ".CER":
			case ".CRT":
				using (FileStream fs = File.OpenRead (filename)) {
					byte[] data = new byte [fs.Length];
					fs.Read (data, 0, data.Length);
					// A DER certificate starts with the ASN.1 SEQUENCE tag 0x30, so anything else
					// is tried as PEM.
					if (data [0] != 0x30) {
						// maybe it's ASCII PEM base64 encoded ?
						data = PEM ("CERTIFICATE", data);
					}
					if (data != null) {
						cert = new X509Certificate (data);
					}
				}
				if (cert != null) {
					store.Import (cert);
				}
				break;
			case ".P12":
			case ".PFX":
				PKCS12 p12 = PKCS12.LoadFromFile (filename);
				foreach (X509Certificate c in p12.Certificates) {
					store.Import (c);
				}
				p12 = null;
				break;
			default:
				// An unknown extension is reported on the console, not in the log, and the file is
				// skipped.
				Console.WriteLine (GettextCatalog.GetString ("Unknown certificate extension for: {0}"),
				filename);
				break;
			}
		}

		private static void SetProcessName ()
		{
			// prctl expects a NUL-terminated name, and the kernel keeps at most 16 bytes including
			// the terminator.
			byte[] procname = Encoding.ASCII.GetBytes ("taldeto" + "\0");

			const int PR_SET_NAME = 15;
			ulong filled_in_with_zero = 0;
			
			prctl (PR_SET_NAME, procname, filled_in_with_zero, filled_in_with_zero, filled_in_with_zero);
		}

		public static void Run (String[] args)
		{
			if (running) {
				throw new ZenException (GettextCatalog.GetString ("A daemon is already running"));
			}

			running = true;

			// Paired with ShutdownManager.Allow near the end of Run, and every startup step below
			// runs between the two.
			ShutdownManager.Block ();

			WritePid ();

			SetProcessName ();

			Mono.Unix.Catalog.Init ("taldeto", "/usr/share/locale");

			// Sets the domain's default thread principal to the super user identity.
			Thread.GetDomain ().SetThreadPrincipal (new Principal (Identity.SuperUser));

			UnixSignal.RegisterHandler (Signum.SIGINT, new SignalHandler (Handler));
			UnixSignal.RegisterHandler (Signum.SIGTERM, new SignalHandler (Handler));
			UnixSignal.RegisterHandler (Signum.SIGHUP, new SignalHandler (Handler));

			Thread.GetDomain ().UnhandledException += new UnhandledExceptionEventHandler (DefaultExceptionHandler);

			RegisterOptions ();

			// Parsing happens before any step below reads the option fields.
			CommandLineParser.Parse ("taldeto", args);

			Log.InitializeLogging ("/var/log/taldeto-messages.log");

			log.Info (String.Format ("Starting TALDETO version {0}", BuildConfig.VERSION));
			log.InfoFormat ("Using {0}", DaemonProperties.MonoVersion);

			PreferenceManager.AutoregisterPreferences ();

			DaemonProperties.Target = OSTargetParser.ParseResource ("ostargets");

			// Cache expiry is skipped on a sleep-resume even when cache-cleanup-enabled is true.
			if (! IsSleepResume && PreferenceManager.GetBoolean ("cache-cleanup-enabled"))
			        WebCache.Expire ();

			// Adds the module directory to the places where the installed bundles' types are found.
			ModuleLoader.ModuleLoaded += new ModuleHandler (OnModuleLoaded);

			BundleManager.Register (typeof (NoopBundle), "noop");
			BundleManager.Register (typeof (FileBundle), "file");

			ZenService.RegisterCapability ("Test", typeof (TestCapability));
			ZenService.RegisterCapability ("pkgmgt-repo", typeof (BundleCapability));
			ZenService.RegisterCapability ("Log", typeof (ZenLogCapability));

			ServiceType zenType = new ServiceType ("talsario", "TalsaRio", "A service type for Novell TalsaRio servers");
			zenType.IsUnique = true;

			ServiceManager.RegisterService (zenType, typeof (ZenService));

			ServicePointManager.CertificatePolicy = new ZenCertificatePolicy ();
			// Requests are sent without waiting for a 100-Continue response.
			ServicePointManager.Expect100Continue = false;

			// Get trusted certificates
            if (Directory.Exists("/etc/taldeto/trusted-certs")) {
				log.Info (GettextCatalog.GetString ("Loading trusted certificates..."));
				foreach (string file in Directory.GetFiles ("/etc/taldeto/trusted-certs")) {
					if (file != "." && file != "..") {
						// A file that is not a certificate is skipped rather than stopping the start.
						try {
							LoadCertificatesFromFile (file);
						} catch (Exception e) {
							log.Warn (String.Format ("Failed to load certificate {0}: {1}", file, e.Message));
						}
					}
				}
			}

			// URIs with the zhttps scheme are created by ZHttpWebRequestCreator.
			WebRequest.RegisterPrefix ("zhttps", new ZHttpWebRequestCreator ());

			if (! NoModules) {
				ModuleLoader.Load ();
			} else {
				log.Info ("Not loading modules");
			}

			// OnShutdown is attached before sleep data and services are loaded.
			ShutdownManager.ShuttingDown += new ShutdownHandler (OnShutdown);
			if (IsSleepResume) {
				ShutdownManager.LoadSleepData ();
			}

			// Mount all existing services
			Progress load_progress = NoServices ? null : ServiceManager.MountExisting ();

			// Wait for all services to mount first
			if (IsSleepResume && load_progress != null) {
				log.Info ("Waiting for services to mount...");
				load_progress.WaitForStop ();
			}

			IsSleepResume = false;

			// The channel is registered only after services are mounted, and before the objects
			// and types that it serves.
			CreateChannelSinks ();

			RegisterRemotableObjects ();
			RegisterRemotables ();

			AppDomain.CurrentDomain.SetupInformation.ApplicationName = "taldeto";

			// SOAP pages come from the directory in the first argument and are served under the
			// virtual path /taldeto. Both web servers route that same prefix to WebServerHandler.
			host = new ApplicationHost ("/usr/share/taldeto/SOAP", "/taldeto");

			//
			// Creates a HTTP web server that listens on the Unix domain
			// socket
			//
			unix_server = new UnixWebServer ("/var/run/taldeto/taldeto-web.socket", true);
			unix_server.AddHandler ("/taldeto", new HttpHandlerDelegate (WebServerHandler));
			unix_server.DefaultHandler = new HttpHandlerDelegate (DefaultHandler);
			unix_server.Run ();

			//
			// Creates a HTTP web server that listens on TCP
			//
			tcp_server = new TcpWebServer ();
			tcp_server.AddHandler ("/taldeto", new HttpHandlerDelegate (WebServerHandler));
			tcp_server.DefaultHandler = new HttpHandlerDelegate (DefaultHandler);

			if (PreferenceManager.GetBoolean ("remote-enabled")) {
				tcp_server.Run ();
			} else {
				log.Warn ("Not starting remote web server");
			}

			// Start the schedule manager
			ScheduleManager.Instance.Start ();
			// Attaches the memory check to the maintenance schedule of the schedule manager
			// started just above.
			DaemonHealth.BeginMonitoring ();

			ShutdownManager.Allow ();

			// Raises the process niceness by 19 once startup work is done. From the default of 0
			// that is the lowest scheduling priority.
			Syscall.nice (19);

			// Raise the start up done event
			if (StartupCompleted != null)
				StartupCompleted (null, new EventArgs ());

			// Blocks the calling thread until the shutdown manager sets ResetEvent.
			ShutdownManager.ResetEvent.WaitOne ();

			running = false;

			log.Info (String.Format ("Final RSS size is {0} KB", DaemonProperties.RssSize));

			Log.ShutdownLogging ();

			File.Delete (PidFile);
			// Stdlib.exit ends the process here, so Run does not return to its caller.
			Stdlib.exit (0);
		}
	}
}
