/*
 * Exercises the installed daemon end to end through the shared Daemon fixture of the "daemon"
 * collection. It covers start-up files and modules, option errors, Ping and schedules, signals,
 * remote restart, sleep and shutdown, certificate import and cache cleaning. The constructor calls
 * Start before every test because xUnit builds the class anew for each test, and several tests
 * leave the daemon stopped. The cache tests plant entries on disk with WriteCacheEntry and then
 * ask the daemon's CleanCache to act on them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	[Collection ("daemon")]
	public class DaemonTests
	{
		Daemon daemon;

		public DaemonTests (Daemon daemon)
		{
			this.daemon = daemon;
			daemon.Start ();
		}

		/// <summary>
		/// Each read activates a fresh remote proxy; Activate registers the Unix channel only on
		/// its first call.
		/// </summary>
		static IDaemonHealth Health {
			get { return Daemon.Activate<IDaemonHealth> ("IDaemonHealth"); }
		}

		[Fact]
		public void StartWritesItsFilesAndLoadsModulesUnlessTold ()
		{
			Assert.True (File.Exists ("/var/log/taldeto-messages.log"));
			Assert.True (File.Exists (Daemon.Socket));
			Assert.True (File.Exists ("/var/run/taldeto/taldeto-web.socket"));
			Assert.Contains (Daemon.Activate<IModuleLoader> ("IModuleLoader").Modules, m => m.Name == "TalsaRio Server");

			// With --no-modules no module is loaded; the second Restart brings the modules back
			// for the tests that follow.
			daemon.Restart ("--no-modules");
			Assert.Empty (Daemon.Activate<IModuleLoader> ("IModuleLoader").Modules);
			daemon.Restart ();
		}

		[Fact]
		public void UnknownOptionExitsWithTheUsage ()
		{
			// The daemon is left stopped; the next test's constructor starts it again.
			daemon.Stop ();
			ProcessResult r = Run.Program ("/usr/sbin/taldeto", "--bogus");
			Assert.Equal (1, r.ExitCode);
			Assert.Contains ("Argument '--bogus' is invalid", r.Output);
			// The usage text printed on the error lists the options, --no-modules among them.
			Assert.Contains ("--no-modules", r.Output);
		}

		[Fact]
		public void PingAndSchedulesDescribeTheRunningDaemon ()
		{
			DaemonInfo info = Health.Ping ();
			Assert.StartsWith ("TALDETO 7.1.1", info.Version);
			// The target is "debian-12-" followed by what uname -m prints, for example
			// debian-12-x86_64.
			Assert.Equal ("debian-12-" + Run.Program ("uname", "-m").Output.Trim (), info.Target.Name);
			Assert.True (info.RssSize > 0);
			Assert.True (DateTime.Now - info.Started < TimeSpan.FromHours (1));
			Assert.NotNull (info.Modules);

			string [] names = Daemon.Activate<IScheduleManager> ("IScheduleManager").Schedules.Select (s => s.Name).ToArray ();
			Assert.Contains ("Maintenance", names);
			Assert.Contains ("Sleep", names);
		}

		[Fact]
		public void SignalsStopAndRestartTheDaemon ()
		{
			DateTime started = Health.Ping ().Started;
			int pid = daemon.Pid;
			// Waiting over a second lets the restarted daemon's Started time come out greater than
			// the value read above, even if it is kept to whole seconds.
			System.Threading.Thread.Sleep (1100);
			// SIGHUP restarts the daemon inside the same process, so Started moves forward while
			// the pid stays the same.
			Run.Program ("kill", "-HUP " + pid);
			// Started() gives DateTime.MinValue while the daemon doesn't answer, so the wait keeps
			// polling across the restart.
			Daemon.WaitUntil (() => Started () > started, "the restart");
			Assert.Equal (pid, daemon.Pid);

			// SIGINT ends the process, and the pid file must be gone afterwards.
			Run.Program ("kill", "-INT " + pid);
			Daemon.WaitUntil (() => !Directory.Exists ("/proc/" + pid), "SIGINT to stop the daemon");
			Assert.False (File.Exists (Daemon.PidFile));
		}

		[Fact]
		public void RemoteShutdownRestartAndSleep ()
		{
			IShutdown shutdown = Daemon.Activate<IShutdown> ("IShutdown");
			DateTime started = Health.Ping ().Started;
			System.Threading.Thread.Sleep (1100);
			// Call swallows the error a call may raise when the daemon goes away before it
			// answers; the wait on Started then confirms the restart.
			Call (() => shutdown.Restart (false));
			Daemon.WaitUntil (() => Started () > started, "the restart");

			Call (() => shutdown.Sleep (false));
			// Sleep leaves the marker file taldeto.sleeping behind.
			Daemon.WaitUntil (() => File.Exists ("/var/run/taldeto/taldeto.sleeping"), "the sleep");
			// rug on a sleeping daemon wakes it first, prints the waking notice, and the marker
			// file is removed.
			ProcessResult r = daemon.Rug ("get-prefs", "max-retries");
			Assert.Equal (0, r.ExitCode);
			Assert.StartsWith ("Waking up TALDETO...", r.Output);
			Assert.False (File.Exists ("/var/run/taldeto/taldeto.sleeping"));

			int pid = daemon.Pid;
			// The next test's constructor starts the daemon again after this shutdown.
			Call (() => shutdown.Shutdown (false));
			Daemon.WaitUntil (() => !Directory.Exists ("/proc/" + pid), "the shutdown");
		}

		[Fact]
		public void TrustedCertificatesAreImportedAtStart ()
		{
			string dir = "/etc/taldeto/trusted-certs";
			Directory.CreateDirectory (dir);
			string tmp = Path.GetTempFileName ();
			// openssl writes a self-signed DER certificate as test.cer and its key beside the
			// temporary file.
			Run.Program ("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=taldeto-test -keyout " + tmp + ".key -outform DER -out " + dir + "/test.cer");
			byte [] der = File.ReadAllBytes (dir + "/test.cer");
			// A file that isn't a certificate sits beside it; the restart must still complete and
			// test.cer must be imported.
			File.WriteAllText (dir + "/bad.crt", "not a certificate");
			try {
				daemon.Restart ();
				string store = "/usr/share/.mono/certs/Trust";
				// The Mono trust store must hold a file with the same bytes as the DER
				// certificate.
				Assert.Contains (Directory.GetFiles (store), f => File.ReadAllBytes (f).SequenceEqual (der));
			} finally {
				File.Delete (dir + "/test.cer");
				File.Delete (tmp + ".key");
				File.Delete (dir + "/bad.crt");
			}
		}

		/// <summary>
		/// Content files live under files/ and their CacheInfo records under info/, in matching
		/// subfolders.
		/// </summary>
		const string Cache = "/var/cache/taldeto";

		/// <summary>
		/// A cache entry as WebCache keeps it: the content file and its info file, both with the
		/// given file time.
		/// </summary>
		static string WriteCacheEntry (string name, int size, DateTime downloaded, DateTime time)
		{
			Directory.CreateDirectory (Cache + "/files/test");
			Directory.CreateDirectory (Cache + "/info/test");
			string content = Cache + "/files/test/" + name, info = Cache + "/info/test/" + name + ".info";
			File.WriteAllBytes (content, new byte [size]);
			Type t = typeof (Novell.Talsario.Taldeto.Daemon).Assembly.GetType ("Novell.Talsario.Taldeto.CacheInfo");
			object ci = Activator.CreateInstance (t, content, info);
			// The private downloadDate is set directly, so the entry can look old while its file
			// times are recent.
			t.GetField ("downloadDate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue (ci, downloaded);
			using (FileStream s = File.Create (info))
				new BinaryFormatter ().Serialize (s, ci);
			// Both file times are set after writing, which would otherwise leave them at the
			// current time. The size test relies on them to order entries by age.
			File.SetLastWriteTime (content, time);
			File.SetLastWriteTime (info, time);
			return content;
		}

		[Fact]
		public void CleanCacheExpiresEntriesOlderThanTheMaximumAge ()
		{
			// The entry was downloaded 60 days ago but has current file times, so only its
			// download date can make it expire.
			string content = WriteCacheEntry ("old", 3, DateTime.Now.AddDays (-60), DateTime.Now);

			Health.CleanCache ();
			Assert.False (File.Exists (content));
		}

		[Fact]
		public void CleanCacheDeletesTheOldestEntriesUntilTheCacheIsUnderItsLimit ()
		{
			// Three entries of 400 KiB each, 1200 KiB in all, with file times 3, 2 and 1 minutes
			// ago. This makes sized-1 the oldest.
			string [] contents = Enumerable.Range (1, 3).Select (i =>
				WriteCacheEntry ("sized-" + i, 400 * 1024, DateTime.Now, DateTime.Now.AddMinutes (i - 4))).ToArray ();
			// The current limit is read first and restored in finally, so other tests see the
			// daemon's own setting.
			object limit = Daemon.Activate<IPreferenceManager> ("IPreferenceManager").GetValue ("cache-max-size-in-mb");
			// A 1 MB limit (1024 KiB) is below the 1200 KiB total. Dropping the oldest entry
			// leaves 800 KiB, so only sized-1 should go.
			daemon.Rug ("set-prefs", "cache-max-size-in-mb", "1");
			try {
				Health.CleanCache ();
			} finally {
				daemon.Rug ("set-prefs", "cache-max-size-in-mb", limit.ToString ());
			}
			// Only the oldest content file and its info file are removed.
			Assert.Equal (new [] { false, true, true }, contents.Select (File.Exists));
			Assert.False (File.Exists (Cache + "/info/test/sized-1.info"));
			Assert.True (Directory.GetFiles (Cache, "*", SearchOption.AllDirectories).Sum (f => new FileInfo (f).Length) < 1024 * 1024);
			foreach (string content in contents.Skip (1))
				File.Delete (content);
		}

		/// <summary>
		/// Gives the daemon's start time, or DateTime.MinValue while it doesn't answer, so
		/// WaitUntil can poll it across restarts.
		/// </summary>
		static DateTime Started ()
		{
			try {
				return Health.Ping ().Started;
			} catch (Exception) {
				return DateTime.MinValue;
			}
		}

		// A call that ends the daemon's process may lose its answer.
		static void Call (Action a)
		{
			try {
				a ();
			} catch (Exception) {
			}
		}
	}
}
