/*
 * Drives the daemon through rug and through the public Bundles and Services calls against a local
 * management server that serves two catalogs. Each test instance gets its own directory under
 * /tmp. The constructor rewrites the served bundle documents to point into that directory, starts
 * the daemon shared by the daemon collection, turns off certificate verification and mounts the
 * server. Dispose removes locks, installed bundles, subscriptions, the mount and the directory and
 * turns verification back on, so the next test starts from the same state. BundleRuleTests needs
 * no daemon and checks bundle XML parsing and lock matching directly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Xunit;
using static Taldeto.Tests.Daemon;

namespace Taldeto.Tests
{
	/// <summary>
	/// Bundles and catalogs through rug, served by the management server stand-in from the
	/// BundleServer folder: catalog Tools (file bundle hello with pre- and postinstall scripts,
	/// noop bundle addon that requires hello) and catalog Extras (file bundle motd, whose version 2
	/// is in bundles-v2.xml, and file bundle broken, whose checksum is wrong). The files go below
	/// a directory of each test, which takes the place of /tmp/taldeto-bundle-tests in the
	/// documents.
	/// </summary>
	[Collection ("daemon")]
	public class BundleTests : IDisposable
	{
		/// <summary>
		/// xunit makes a new instance for each test, so each test gets its own directory and no
		/// test sees another's files.
		/// </summary>
		string Dir = "/tmp/taldeto-bundle-tests-" + Guid.NewGuid ().ToString ("N");

		Daemon daemon;
		ManagementServer server = new ManagementServer ("BundleServer");

		public BundleTests (Daemon daemon)
		{
			this.daemon = daemon;
			// The served documents name the placeholder path /tmp/taldeto-bundle-tests. Both the
			// current bundle list and the version 2 list are rewritten to this test's Dir before
			// the daemon reads them.
			foreach (string doc in new [] { "repo/getBundleInfo/" + Daemon.Target, "bundles-v2.xml" })
				server.Write (doc, File.ReadAllText (Path.Combine (server.Directory, doc)).Replace ("/tmp/taldeto-bundle-tests", Dir));
			daemon.Start ();
			// The stand-in's certificate is self-signed.
			daemon.Rug ("set-prefs", "require-verified-certs", "false");
			Hashtable props = new Hashtable ();
			props ["registration_code"] = "BUNDLES";
			try {
				// The mount runs as a progress, and rug only sees the Tools and Extras catalogs
				// once it has stopped, hence the wait.
				IProgress p = Services.Mount (Services.LookupServiceType ("talsario"), server.Uri, props);
				Daemon.WaitUntil (() => p.IsStopped, "the mount");
			} catch {
				// xunit does not dispose a test whose constructor throws.
				server.Dispose ();
				throw;
			}
		}

		public void Dispose ()
		{
			// The daemon is started first so that the API and rug calls below reach it.
			daemon.Start ();
			// A lock test that fails midway leaves its lock on motd, and the lock is taken away
			// before the removals.
			foreach (BundleLockInfo l in Bundles.GetLocks ().Where (l => l.Name == "motd"))
				Bundles.RemoveLock (l);
			// The served bundles have ids starting with bundle-, as the bundle-hello log entry
			// shows. Any that are still installed are removed in one transaction.
			BundleInfo [] installed = Bundles.GetPublicBundles (Bundles.SystemCatalog).Where (b => b.Id.StartsWith ("bundle-")).ToArray ();
			if (installed.Length > 0) {
				IProgress p = Bundles.Transact (new BundleInfo [0], installed, BundleTransactionFlags.None);
				Daemon.WaitUntil (() => p.IsStopped, "the removals");
			}
			daemon.Rug ("unsubscribe", "tools", "extras");
			Services.Unmount (server.Uri);
			daemon.Rug ("set-prefs", "require-verified-certs", "true");
			server.Dispose ();
			// Dir exists only if a test or an install created it.
			if (Directory.Exists (Dir))
				Directory.Delete (Dir, true);
		}

		ProcessResult Rug (params string [] args)
		{
			return daemon.Rug (args);
		}

		/// <summary>
		/// The stand-in offers motd version 2 from now on; the services are refreshed.
		/// </summary>
		void OfferVersion2 ()
		{
			// From now on the server answers the bundle query with the version 2 document.
			server.Write ("repo/getBundleInfo/" + Daemon.Target, File.ReadAllText (Path.Combine (server.Directory, "bundles-v2.xml")));
			// The daemon reads the new list only after the refresh has stopped, so the wait must
			// come before any upgrade.
			IProgress p = Services.Refresh ();
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
		}

		static string Mode (string path)
		{
			// The octal permission bits as stat prints them, for example 640.
			return Run.Program ("stat", "-c %a " + path).Output.Trim ();
		}

		[Fact]
		public void CatalogsListsBothAndSubscriptionsHoldAfterARestart ()
		{
			string catalogs = Rug ("catalogs").Output;
			// The first column marks subscription; it is blank until the catalog is subscribed.
			Assert.Matches (@"(?m)^\s+\| Tools\s+\| Bundle server$", catalogs);
			Assert.Matches (@"(?m)^\s+\| Extras\s+\| Bundle server$", catalogs);

			Assert.Contains ("Subscribed to 'tools'", Rug ("subscribe", "tools").Output);
			daemon.Restart ();
			// After the restart the catalogs reappear only once the service is loaded again, so
			// the test polls before checking that the subscription was kept.
			Daemon.WaitUntil (() => Rug ("catalogs").Output.Contains ("| Tools"), "the catalogs to come back");
			Assert.Matches (@"(?m)^Yes\s+\| Tools\s+\| Bundle server$", Rug ("catalogs").Output);

			Assert.Contains ("Unsubscribed from 'tools'", Rug ("unsubscribe", "tools").Output);
			Assert.Matches (@"(?m)^\s+\| Tools\s+\| Bundle server$", Rug ("catalogs").Output);

			// An unknown catalog fails with exit code 1 and the error on standard error.
			ProcessResult unknown = Rug ("subscribe", "nosuch");
			Assert.Equal (1, unknown.ExitCode);
			Assert.Equal ("ERROR: 'nosuch' is not a valid catalog.\n", unknown.Error);
		}

		[Fact]
		public void BundleListAndSearchShowInstalledAndUninstalledBundles ()
		{
			// The columns are status, catalog, name, version and type; -i lists only installed
			// bundles.
			Assert.Matches (@"(?m)^\s+\| Tools\s+\| Hello\s+\| 1\s+\| file$", Rug ("bundle-list").Output);
			Assert.DoesNotContain ("Hello", Rug ("bundle-list", "-i").Output);
			Rug ("bundle-install", "-y", "hello");

			Assert.Matches (@"(?m)^Hello\s+\| 1\s+\| file$", Rug ("bundle-list", "-i").Output);
			// -u lists only uninstalled bundles, here limited to the tools catalog.
			string uninstalled = Rug ("bundle-list", "-u", "tools").Output;
			Assert.Matches (@"(?m)^\s+\| Tools\s+\| Addon\s+\| 1\s+\| noop$", uninstalled);
			Assert.DoesNotContain ("Hello", uninstalled);

			// The leading i marks hello as installed.
			Assert.Matches (@"(?m)^i\s+\| Tools\s+\| Hello\s+\| 1\s+\| file$", Rug ("bundle-search", "hel").Output);
			// Motd also contains o, so its absence shows that -i limits the search to installed
			// bundles.
			string search = Rug ("bundle-search", "-i", "o", "x").Output;
			Assert.Contains ("| Hello", search);
			Assert.DoesNotContain ("| Motd", search);
		}

		[Fact]
		public void InstallPutsTheCheckedFilesInPlaceAndRunsTheScriptsButADryRunChangesNothing ()
		{
			// A file that the bundle will replace; the dry run (-N) must leave it untouched and
			// run no scripts.
			Directory.CreateDirectory (Dir + "/hello");
			File.WriteAllText (Dir + "/hello/hello.txt", "original\n");

			Assert.Contains ("Bundle dry run transaction was successful", Rug ("bundle-install", "-y", "-N", "hello").Output);
			Assert.Equal ("original\n", File.ReadAllText (Dir + "/hello/hello.txt"));
			Assert.False (File.Exists (Dir + "/scripts.log"));

			// tools:hello names the bundle together with its catalog.
			ProcessResult r = Rug ("bundle-install", "-y", "tools:hello");
			Assert.Contains ("Bundle transaction was successful", r.Output);
			Assert.Equal ("hello from the bundle\n", File.ReadAllText (Dir + "/hello/hello.txt"));
			Assert.Equal ("640", Mode (Dir + "/hello/hello.txt"));
			// The order of lines in scripts.log checks that the preinstall script ran first and
			// that the postinstall one found the newly placed file.
			Assert.Equal ("pre\nhello from the bundle\n", File.ReadAllText (Dir + "/scripts.log"));
			Assert.Matches (@"(?m)^i\s+\| Tools\s+\| Hello", Rug ("bundle-list").Output);
		}

		[Fact]
		public void AFileWithAWrongChecksumFailsTheInstall ()
		{
			ProcessResult r = Rug ("bundle-install", "-y", "broken");
			Assert.Equal (1, r.ExitCode);
			Assert.Contains ("Checksums do not match", r.Error);
			// Nothing of the failed bundle is left on disk or in the installed list.
			Assert.False (Directory.Exists (Dir + "/broken"));
			Assert.DoesNotContain ("Broken", Rug ("bundle-list", "-i").Output);
		}

		[Fact]
		public void RemoveTakesTheFilesAwayAndRestoresTheReplacedFile ()
		{
			Directory.CreateDirectory (Dir + "/hello");
			File.WriteAllText (Dir + "/hello/hello.txt", "original\n");
			Rug ("bundle-install", "-y", "hello");

			Assert.Contains ("Bundle transaction was successful", Rug ("bundle-remove", "-y", "hello").Output);
			Assert.Equal ("original\n", File.ReadAllText (Dir + "/hello/hello.txt"));
			// The install keeps the replaced file as hello.txt.bak.taldeto. The removal puts it
			// back and leaves no backup behind.
			Assert.False (File.Exists (Dir + "/hello/hello.txt.bak.taldeto"));
			Assert.DoesNotContain ("Hello", Rug ("bundle-list", "-i").Output);
		}

		[Fact]
		public void HistoryAnswersQueriesByNameAndAction ()
		{
			Directory.CreateDirectory (Dir + "/hello");
			// The log outlives each test, so counts are taken first and only the new entries are
			// compared.
			int logged = Bundles.BundleLogQuery ("Name", "is", "hello").Length;
			int removals = Bundles.BundleLogQuery ("Name", "is", "hello", "and", "Action", "is", "remove").Length;
			Rug ("bundle-install", "-y", "hello");
			Rug ("bundle-remove", "-y", "hello");

			// Each entry is joined as action, name, version and user, for example install hello 1
			// root.
			Assert.Equal (new [] { "install hello 1 root", "remove hello 1 root" }, Bundles.BundleLogQuery ("Name", "is", "hello")
				.Skip (logged).Select (e => string.Join (" ", e.Action, e.Name, e.Version, e.User)));
			BundleLogInfo [] removed = Bundles.BundleLogQuery ("Name", "is", "hello", "and", "Action", "is", "remove");
			Assert.Equal (removals + 1, removed.Length);
			Assert.All (removed, e => Assert.Equal ("remove", e.Action));
		}

		[Fact]
		public void UpgradeInstallsVersion2OnceTheServerOffersIt ()
		{
			Rug ("bundle-install", "-y", "motd");
			Assert.Equal ("motd version 1\n", File.ReadAllText (Dir + "/motd/motd.txt"));
			// Nothing is upgradable until the server offers version 2.
			Assert.Contains ("No upgrades available.", Rug ("bundle-upgrade", "-y").Output);

			OfferVersion2 ();
			Assert.Contains ("Successfully upgraded bundles", Rug ("bundle-upgrade", "-y").Output);
			Assert.Equal ("motd version 2\n", File.ReadAllText (Dir + "/motd/motd.txt"));
			// Version 2 sets mode 755 where version 1 did not.
			Assert.Equal ("755", Mode (Dir + "/motd/motd.txt"));
			Assert.Matches (@"(?m)^Motd\s+\| 2\s+\| file$", Rug ("bundle-list", "-i").Output);
		}

		[Fact]
		public void LocksAreAddedListedAndDeletedAndALockedBundleIsNotUpgraded ()
		{
			Rug ("bundle-install", "-y", "motd");
			// -c is given twice and the lock keeps the last one, extras. The list shows it with id
			// 1, name motd and * for any version.
			Assert.Contains ("Bundle lock was successfully added.", Rug ("bundle-lock-add", "-c", "other", "-c", "extras", "motd").Output);
			Assert.Matches (@"(?m)^1\s+\| motd\s+\| \*\s+\| extras$", Rug ("bundle-lock-list").Output);

			OfferVersion2 ();
			ProcessResult r = Rug ("bundle-upgrade", "-y");
			Assert.Equal (1, r.ExitCode);
			// The lock blocks the upgrade: rug exits with 1 and the file stays at version 1.
			Assert.Contains ("Bundle 'motd' is locked and can not be installed.", r.Error);
			Assert.Equal ("motd version 1\n", File.ReadAllText (Dir + "/motd/motd.txt"));

			Assert.Contains ("Lock '1' removed successfully.", Rug ("bundle-lock-delete", "1").Output);
			Assert.Contains ("--- No bundle locks found ---", Rug ("bundle-lock-list").Output);
		}

		[Fact]
		public void ABundleComesOnceAfterTheBundlesItRequiresAndGoesBeforeThem ()
		{
			// --entire-catalog installs all of tools; Hello comes before Addon because Addon
			// requires it.
			ProcessResult r = Rug ("bundle-install", "-y", "--entire-catalog", "tools");
			Assert.Contains ("will be installed:\n\tHello\n\tAddon\n\n", r.Output);
			Assert.Matches (@"(?m)^Addon\s+\| 1\s+\| noop$", Rug ("bundle-list", "-i").Output);

			r = Rug ("bundle-remove", "-y", "hello");
			// Removing hello also removes Addon, which requires it, and Addon goes first.
			Assert.Contains ("will be removed:\n\tAddon\n\tHello\n", r.Output);
			Assert.DoesNotContain ("Addon", Rug ("bundle-list", "-i").Output);
		}

		[Fact]
		public void NoSecondTransactionStartsUntilTheFirstHasStopped ()
		{
			// hello's preinstall script then waits to write into the pipe until something reads it.
			Directory.CreateDirectory (Dir);
			// scripts.log becomes a named pipe, so hello's transaction stays in progress while rug
			// tries a second one.
			Run.Program ("mkfifo", Dir + "/scripts.log");
			BundleInfo [] hello = { Bundles.LookupBundle ("Hello") };
			// The prepare must stop before Transact is called for the same bundles.
			IProgress prepare = Bundles.Prepare (hello, BundleTransactionFlags.None);
			Daemon.WaitUntil (() => prepare.IsStopped, "the prepare");
			IProgress p = Bundles.Transact (hello, new BundleInfo [0], BundleTransactionFlags.None);
			try {
				Assert.Contains ("Another transaction is already in progress", Rug ("bundle-install", "-y", "motd").Error);
			} finally {
				// Opened for reading and writing, the pipe lets every script write at once.
				Process reader = Process.Start ("sh", "-c \"exec cat <> " + Dir + "/scripts.log > /dev/null\"");
				Daemon.WaitUntil (() => p.IsStopped, "the transaction");
				// The reader is killed only after the transaction has stopped, so no script write
				// is left blocked.
				reader.Kill ();
			}
			Assert.Equal (ProgressStatus.Succeeded, p.Status);
		}

		[Fact]
		public void AnInstallStepThatFailsIsLoggedAsAnInstallError ()
		{
			Directory.CreateDirectory (Dir);
			// A plain file where the bundle needs a directory makes an install step fail.
			File.WriteAllText (Dir + "/hello", "a file where hello's directory goes\n");
			// Only log text written after this offset is searched, so older entries cannot satisfy
			// the wait.
			long logged = new FileInfo ("/var/log/taldeto-messages.log").Length;
			Assert.Equal (1, Rug ("bundle-install", "-y", "hello").ExitCode);
			Daemon.WaitUntil (() => File.ReadAllText ("/var/log/taldeto-messages.log").Substring ((int) logged)
				.Contains ("BUNDLE_INSTALL_ERROR: bundle-hello"), "the install error in the log", 10);
		}
	}

	/// <summary>
	/// Runs without the daemon, calling bundle parsing and lock matching directly.
	/// </summary>
	public class BundleRuleTests
	{
		public BundleRuleTests ()
		{
			// The bundle capability's WebCache reads its preferences when first used.
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
		}

		[Fact]
		public void BundlesDocumentGivesEachBundleThatStartsWithItsTypeAndHasValidFields ()
		{
			BundleManager.Register (typeof (NoopBundle), "noop");
			BundleManager.Register (typeof (FileBundle), "file");
			string file = Path.GetTempFileName ();
			// The expected result is a, e and f. b is dropped because its type does not come
			// first, c because of version x and d because of latest maybe. a keeps its one
			// prerequisite despite a second, empty dependencies element.
			File.WriteAllText (file, "<bundles>" +
				"<bundle guid='a'><type>noop</type><name>a</name><version>3</version><hidden>1</hidden><preinst/>" +
				"<postinst><Exec><Script>echo ran &gt; " + file + ".out</Script></Exec></postinst>" +
				"<dependencies><dependency type='prereq'>b</dependency></dependencies><dependencies/></bundle>" +
				"<bundle guid='b'><name>b</name><type>noop</type></bundle>" +
				"<bundle guid='c'><type>noop</type><name>c</name><version>x</version></bundle>" +
				"<bundle guid='d'><type>noop</type><name>d</name><latest>maybe</latest></bundle>" +
				"<bundle guid='e'><type>file</type><name>e</name><payload/></bundle>" +
				"<bundle guid='f'><type>noop</type><name>f</name></bundle>" +
				"</bundles>");
			try {
				Bundle [] bundles = new BundleCapability ().BundlesFromXml (OSTarget.Empty, null, file);
				Assert.Equal (new [] { "a", "e", "f" }, bundles.Select (b => b.Id));
				Bundle a = bundles [0];
				// hidden 1 reads as true and version 3 as the number 3.
				Assert.Equal (new object [] { "a", "a", 3, true, "noop" }, new object [] { a.Id, a.Name, a.Version, a.IsHidden, a.Type });
				Assert.Equal ("b", Assert.Single (a.Dependencies).Id);

				// Running a's postinstall script writes ran to file.out, which shows that the Exec
				// script was parsed.
				a.ExecuteScripts (BundleScriptType.PostInstall);
				Assert.Equal ("ran\n", File.ReadAllText (file + ".out"));
			} finally {
				File.Delete (file);
				File.Delete (file + ".out");
			}
		}

		[Fact]
		public void ALockMatchesByNamePatternVersionAndCatalog ()
		{
			Bundle bundle = new NoopBundle { Id = "h", Name = "hello-tools", Version = 2 };
			new Catalog ("tools", "Tools").Add (bundle);

			// Name patterns ignore case, * matches any run of characters, and version -1 or a null
			// catalog match any.
			Assert.True (new BundleLock ("HELLO-*", -1, null).IsLocked (bundle));
			Assert.True (new BundleLock ("hello-tools", 2, "Tools").IsLocked (bundle));
			Assert.False (new BundleLock ("hello", -1, null).IsLocked (bundle));
			// ? stands for one character, and the catalog made as tools/Tools matches both Tools
			// and t?ols.
			Assert.True (new BundleLock ("hello?tools", -1, "t?ols").IsLocked (bundle));
			// hell?tools is one character short of hello-tools, so it does not match.
			Assert.False (new BundleLock ("hell?tools", -1, null).IsLocked (bundle));
			// A lock on version 1 does not hold for version 2.
			Assert.False (new BundleLock ("hello-*", 1, null).IsLocked (bundle));
			// A different catalog alone is enough to fail the match.
			Assert.False (new BundleLock (null, -1, "extras").IsLocked (bundle));
		}
	}
}
