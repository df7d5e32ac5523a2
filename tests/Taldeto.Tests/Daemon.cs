using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// The daemon as installed by install.sh, started through its launcher as its users start
	/// it. Tests that use it belong to the "daemon" collection, so they run one at a time.
	/// </summary>
	public class Daemon : IDisposable
	{
		public const string PidFile = "/var/run/taldeto.pid";
		public const string Socket = "/var/run/taldeto/taldeto-remoting.socket";

		public Daemon ()
		{
			Start ();
			Target = Activate<IDaemonHealth> ("IDaemonHealth").Ping ().Target.Name;
		}

		/// <summary>
		/// The name of the target the daemon found for this machine.
		/// </summary>
		public static string Target { get; private set; }

		public int Pid {
			get { return File.Exists (PidFile) ? Int32.Parse (File.ReadAllText (PidFile).Trim ()) : 0; }
		}

		public bool IsRunning {
			get { return Pid != 0 && Directory.Exists ("/proc/" + Pid); }
		}

		/// <summary>
		/// Starts the daemon unless it runs, and waits until rug reaches it.
		/// </summary>
		public void Start (string args = "")
		{
			if (IsRunning) {
				WaitUntil (() => Rug ("get-prefs", "max-retries").ExitCode == 0, "the daemon to answer");
				return;
			}

			ProcessStartInfo info = new ProcessStartInfo ("/usr/sbin/taldeto", args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			Process p = Process.Start (info);
			p.OutputDataReceived += delegate { };
			p.ErrorDataReceived += delegate { };
			p.BeginOutputReadLine ();
			p.BeginErrorReadLine ();
			WaitUntil (() => IsRunning && Rug ("get-prefs", "max-retries").ExitCode == 0, "the daemon to start");
		}

		public void Stop ()
		{
			if (!IsRunning)
				return;
			int pid = Pid;
			Run.Program ("kill", "-TERM " + pid);
			WaitUntil (() => !Directory.Exists ("/proc/" + pid), "the daemon to stop");
		}

		public void Restart (string args = "")
		{
			Stop ();
			Start (args);
		}

		/// <summary>
		/// rpm 4.18 keeps its database in rpmdb.sqlite, so /var/lib/rpm/Packages, whose time the
		/// daemon compares with its stamp, is touched by hand; the daemon reads the set at start.
		/// </summary>
		public void RpmDatabaseChanged ()
		{
			File.SetLastWriteTime ("/var/lib/rpm/Packages", DateTime.Now);
			Restart ();
		}

		// The daemon's remote managers, as rug reaches them.
		public static IServiceManager Services {
			get { return Activate<IServiceManager> ("IServiceManager"); }
		}

		public static Novell.Talsario.Taldeto.Packaging.Public.IPackageManager Packages {
			get { return Activate<Novell.Talsario.Taldeto.Packaging.Public.IPackageManager> ("IPackageManager"); }
		}

		public static IBundleManager Bundles {
			get { return Activate<IBundleManager> ("IBundleManager"); }
		}

		/// <summary>
		/// Mounts a service of the type with NAME, VALUE pairs of properties and waits until the
		/// mount ends.
		/// </summary>
		public static IProgress Mount (string type, string uri, params string [] properties)
		{
			Hashtable props = new Hashtable ();
			for (int i = 0; i < properties.Length; i += 2)
				props [properties [i]] = properties [i + 1];
			IProgress p = Services.Mount (Services.LookupServiceType (type), uri, props);
			WaitUntil (() => p.IsStopped, "the mount");
			return p;
		}

		public ProcessResult Rug (params string [] args)
		{
			return Run.Program ("/usr/bin/rug", string.Join (" ", args));
		}

		static bool channelRegistered;

		/// <summary>
		/// A remote object of the daemon, reached as rug reaches it.
		/// </summary>
		public static T Activate<T> (string location)
		{
			lock (typeof (Daemon)) {
				if (!channelRegistered) {
					System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel (
						new Novell.Talsario.Taldeto.Public.UnixChannel (null, null, null), false);
					channelRegistered = true;
				}
			}
			return (T) Activator.GetObject (typeof (T), "unix://" + Socket + "?/" + location);
		}

		public static void WaitUntil (Func<bool> condition, string what, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds (seconds);
			while (!condition ()) {
				if (DateTime.Now > end)
					throw new TimeoutException ("Timed out waiting for " + what);
				Thread.Sleep (250);
			}
		}

		public void Dispose ()
		{
			Stop ();
		}
	}

	[CollectionDefinition ("daemon")]
	public class DaemonCollection : ICollectionFixture<Daemon>
	{
	}
}
