using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Xunit;
using static Taldeto.Tests.Daemon;
using PackageInfo = Novell.Talsario.Taldeto.Packaging.Public.PackageInfo;
using ResolvableInfo = Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo;
using ResolverInfo = Novell.Talsario.Taldeto.Packaging.Public.ResolverInfo;
using TransactionFlags = Novell.Talsario.Taldeto.Packaging.Public.TransactionFlags;

namespace Taldeto.Tests
{
	/// <summary>
	/// Install, remove, verify, locks, check points and rollback through rug, on a mounted
	/// directory of .rpm files built here: tt-a requires tt-b, tt-c conflicts with tt-a. Each
	/// package has one file, /usr/share/NAME/NAME.txt.
	/// </summary>
	[Collection ("daemon")]
	public class TransactionTests : IDisposable
	{
		/// <summary>
		/// Also the list Dispose erases from the rpm database.
		/// </summary>
		static readonly string [] Names = { "tt-a", "tt-b", "tt-c" };
		Daemon daemon;
		/// <summary>
		/// A fresh folder per test instance, deleted in Dispose.
		/// </summary>
		string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "tt-" + Guid.NewGuid ().ToString ("N"))).FullName;
		string rpms;
		string signatures, rollback;

		public TransactionTests (Daemon daemon)
		{
			this.daemon = daemon;
			daemon.Start ();
			// The user's values, set back in Dispose.
			signatures = Pref ("require-signatures");
			rollback = Pref ("rollback");
			rpms = Path.Combine (dir, "rpms");
			Build ("tt-a", "Requires: tt-b");
			Build ("tt-b");
			Build ("tt-c", "Conflicts: tt-a");
			Rug ("set-prefs require-signatures false");
			Mount ("mount", "file://" + rpms);
		}

		public void Dispose ()
		{
			bool erased = false;
			foreach (string name in Names)
				erased |= Run.Program ("rpm", "--dbpath /var/lib/rpm -e --nodeps " + name).ExitCode == 0;
			daemon.Start ();
			// A lock has a glob or a dependency; the empty fallback keeps one with neither from
			// throwing.
			foreach (var l in Packages.GetLocks ().Where (l => (l.Glob ?? l.Dep.Name ?? "").StartsWith ("tt-")))
				Packages.RemoveLock (l.Id);
			foreach (var cp in Packages.GetCheckPoints ().Where (c => c.Name.StartsWith ("tt-")))
				Packages.RemoveCheckPoint (cp);
			Rug ("set-prefs require-signatures " + signatures);
			Rug ("set-prefs rollback " + rollback);
			Services.Unmount ("file://" + rpms + "/");
			Directory.Delete (dir, true);
			if (erased)
				daemon.RpmDatabaseChanged ();
		}

		static string Pref (string name)
		{
			// Lowercased for passing back to set-prefs in Dispose.
			return Daemon.Activate<IPreferenceManager> ("IPreferenceManager").GetValue (name).ToString ().ToLower ();
		}

		/// <summary>
		/// rug with its answers on standard input.
		/// </summary>
		static ProcessResult Rug (string args, string input = "")
		{
			return Run.Program ("/usr/bin/rug", args, input);
		}

		static bool Installed (string name)
		{
			return Run.Program ("rpm", "--dbpath /var/lib/rpm -q " + name).ExitCode == 0;
		}

		/// <summary>
		/// The license is "(none)", which the helpers read as no license: rug asks the user to
		/// accept any license a package carries, after the confirmation and even with -y.
		/// </summary>
		void Build (string name, string deps = "", string version = "1.0")
		{
			// Doubled braces survive string.Format as %{buildroot}. The last argument names the
			// built file, so two versions sit side by side.
			Run.RpmBuild (dir, rpms, name, string.Format ("Name: {0}\nVersion: {2}\nRelease: 1\nSummary: {0}\nLicense: (none)\n" +
				"BuildArch: noarch\n{1}\n%description\n{0}\n%install\nmkdir -p %{{buildroot}}/usr/share/{0}\n" +
				"echo {0} > %{{buildroot}}/usr/share/{0}/{0}.txt\n%files\n/usr/share/{0}\n", name, deps, version), "%{NAME}-%{VERSION}.rpm");
		}

		/// <summary>
		/// Puts tt-c 2.0-1 beside tt-c 1.0-1 and refreshes the mount.
		/// </summary>
		void BuildNewerTtC ()
		{
			Build ("tt-c", "Conflicts: tt-a", "2.0");
			// Refreshes only the mount of the built rpms.
			IProgress p = Services.Refresh (Services.Services.First (s => s.Uri.Contains (rpms)));
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
		}

		static ResolvableInfo Available (string name)
		{
			// Skips the system catalog so the mounted package is found even while installed.
			return Packages.Query ("Name", "is", name).First (p => p.CatalogName != "system");
		}

		static ResolverInfo ResolveInstall (string name)
		{
			return Packages.ResolveDependencies (new [] { Available (name) }, new ResolvableInfo [0], new ResolvableInfo [0]);
		}

		[Fact]
		public void InstallListsTheDependencyAsksAndInstallsBoth ()
		{
			ProcessResult r = Rug ("install tt-a", "n\n");
			Assert.Contains (string.Format ("The following packages will be installed:\n  tt-a 1.0-1 ({0}/)\n  tt-b 1.0-1 ({0}/)\n", rpms) +
				"    needed by tt-a-1.0-1.noarch\n\nProceed with transaction? (y/N) Transaction Cancelled.\n", r.Output);
			int logged = Packages.QueryLog ("Name", "is", "tt-b").Length;
			// -N finishes without writing to the package log.
			Assert.EndsWith ("Transaction Finished\n", Rug ("install -N tt-a", "y\n").Output);
			Assert.Equal (logged, Packages.QueryLog ("Name", "is", "tt-b").Length);
			// --download-only must install nothing.
			r = Rug ("install -y --download-only tt-a");
			Assert.Contains ("The following packages will be downloaded:", r.Output);
			Assert.EndsWith ("Transaction Finished\n", r.Output);
			Assert.False (Installed ("tt-a") || Installed ("tt-b"));

			r = Rug ("install -y tt-a");
			Assert.DoesNotContain ("Proceed", r.Output);
			Assert.EndsWith ("Transaction Finished\n", r.Output);
			Assert.True (Installed ("tt-a") && Installed ("tt-b"));
			Assert.Equal ("tt-b\n", File.ReadAllText ("/usr/share/tt-b/tt-b.txt"));
			Assert.Matches (@"i \| system\s+\| tt-a", Rug ("what-provides tt-a").Output);

			Assert.Contains ("The following packages will be removed:\n  tt-a 1.0-1 (system)\n" +
				"    conflicts with tt-c-1.0-1.noarch\n", Rug ("install tt-c", "n\n").Output);
			// A start that fails lets the next transaction in.
			for (int i = 0; i < 2; i++) {
				var t = Packages.Transact (new [] { Available ("tt-a") }, new ResolvableInfo [0], new ResolvableInfo [0], TransactionFlags.None);
				Assert.Equal ("Package tt-a-1.0-1 is already installed.", Assert.ThrowsAny<Exception> (() => t.Start ()).Message);
			}
		}

		[Fact]
		public void InstallPlansTheNewestOfTwoBuilds ()
		{
			BuildNewerTtC ();
			Assert.Contains ("The following packages will be installed:\n  tt-c 2.0-1 (", Rug ("install -N -y tt-c").Output);
		}

		[Fact]
		public void RemoveTakesWhatRequiresItAlong ()
		{
			Assert.EndsWith ("Transaction Finished\n", Rug ("install -y tt-a").Output);

			ProcessResult r = Rug ("remove tt-b", "y\n");
			Assert.Contains ("The following packages will be removed:\n  tt-b 1.0-1 (system)\n  tt-a 1.0-1 (system)\n" +
				"    requires tt-b\n", r.Output);
			Assert.EndsWith ("Transaction Finished\n", r.Output);
			Assert.False (Installed ("tt-a") || Installed ("tt-b"));
			Assert.False (File.Exists ("/usr/share/tt-a/tt-a.txt"));

			r = Rug ("remove tt-nosuch");
			Assert.Equal (1, r.ExitCode);
			Assert.Equal ("ERROR: Can not find resolvable 'tt-nosuch'\n", r.Error);
		}

		[Fact]
		public void VerifyFindsNothingToFixOnAConsistentSystem ()
		{
			Assert.Equal ("System successfully verified.\n", Rug ("verify").Output);
		}

		[Fact]
		public void LockedPackageIsNotInstalled ()
		{
			Assert.Equal ("Lock added successfully.\n", Rug ("lock-add tt-a").Output);
			// The lock number is the first column of its lock-list row.
			string number = Rug ("lock-list").Output.Split ('\n').First (l => l.Contains ("| tt-a ")).Split (' ') [0];

			ProcessResult r = Rug ("install -y tt-a");
			Assert.Equal (1, r.ExitCode);
			Assert.Contains ("tt-a-1.0-1.noarch is locked", r.Error);
			Assert.Equal ("Lock '" + number + "' removed successfully.\n", Rug ("lock-delete " + number).Output);
			Assert.DoesNotContain ("| tt-a ", Rug ("lock-list").Output);
		}

		[Fact]
		public void LocksMatchByGlobOrByVersionAndHoldBackDependencies ()
		{
			// tt-b 1.0 is not below 1.0, so this lock does not hold it back.
			Rug ("lock-add tt-b '<' 1.0");
			Assert.True (ResolveInstall ("tt-a").IsSuccess);

			// Locks add up within the test. This one matches tt-b 1.0, so tt-a's need for it
			// cannot be met.
			Rug ("lock-add tt-b '>=' 1.0");
			Assert.Equal ("nothing provides tt-b needed by tt-a-1.0-1.noarch\n", ResolveInstall ("tt-a").FailureInfo);

			// The glob matches tt-c as well; Dispose removes locks starting with tt-.
			Rug ("lock-add 'tt-?'");
			Assert.Equal ("tt-c-1.0-1.noarch is locked\n", ResolveInstall ("tt-c").FailureInfo);
		}

		[Fact]
		public void ResolverResultCarriesTypesAndDetails ()
		{
			ResolverInfo result = ResolveInstall ("tt-a");

			// tt-a has no details, so the joined text is empty and leaves the trailing space.
			Assert.Equal (new [] { "tt-a Install ", "tt-b Install needed by tt-a-1.0-1.noarch" },
				result.Items.Select (i => i.Resolvable.Name + " " + i.Type + " " + string.Join ("|", i.Details ?? new string [0])));
		}

		[Fact]
		public void RollbackToACheckPointBringsBackTheStateAtIt ()
		{
			Rug ("set-prefs rollback true");
			Rug ("install -y tt-b");
			// The history keeps whole seconds, and counts what happened in a check point's second
			// as after it.
			Thread.Sleep (1100);
			Assert.Equal ("Added check point 'tt-before'\n", Rug ("checkpoint-add tt-before").Output);
			Assert.Contains ("tt-before", Rug ("checkpoints").Output);
			Thread.Sleep (1100);
			// tt-a is installed and removed again (tt-c conflicts with it), tt-b removed and
			// installed again, tt-c installed and upgraded.
			foreach (string step in new [] { "install -y tt-a", "install -y tt-c", "remove -y tt-b", "install -y tt-b" })
				Assert.EndsWith ("Transaction Finished\n", Rug (step).Output);
			BuildNewerTtC ();
			Assert.EndsWith ("Transaction Finished\n", Rug ("install -y tt-c").Output);

			ProcessResult r = Rug ("rollback tt-before", "y\n");
			// Measured from tt-before, only tt-b was installed. tt-a came and went and tt-b came
			// back, so only tt-c 2.0-1 is to be removed and nothing installed.
			Assert.Contains ("The following packages will be removed:\n\ttt-c-2.0-1\n\nProceed", r.Output);
			Assert.DoesNotContain ("installed:", r.Output);
			Assert.EndsWith ("Transaction Finished\n", r.Output);
			Assert.True (Installed ("tt-b") && !Installed ("tt-a") && !Installed ("tt-c"));

			Thread.Sleep (1100);
			Rug ("checkpoint-add tt-after");
			// Nothing has changed since tt-after.
			Assert.Equal ("There are no rollback actions to perform.\n", Rug ("rollback tt-after").Output);
			Assert.Equal ("Removed check point 'tt-before'\nRemoved check point 'tt-after'\n",
				Rug ("checkpoint-remove tt-before tt-after").Output);
		}

		[Fact]
		public void RollbackReinstallsRemovedPackagesWithTheirChangedFiles ()
		{
			string backups = "/var/lib/taldeto/rollback_files";
			// Backups already present are kept; only those this test makes are deleted at the end.
			string [] kept = Directory.Exists (backups) ? Directory.GetFiles (backups) : new string [0];
			Rug ("set-prefs rollback true");
			Rug ("install -y tt-a");
			// Changed before the check point, so rollback must bring back this content, not the
			// package's.
			File.WriteAllText ("/usr/share/tt-b/tt-b.txt", "changed by hand\n");
			File.Delete ("/usr/share/tt-a/tt-a.txt");
			Thread.Sleep (1100);
			Rug ("checkpoint-add tt-cp");
			Thread.Sleep (1100);
			// tt-a requires tt-b and goes with it, so both are to be installed again.
			Rug ("remove -y tt-b");
			Assert.Contains (Packages.QueryLog ("Name", "is", "tt-b"), e => e.Action == "removal" && e.InitialVersion == "1.0-1");
			Assert.Contains (PackageHistory.GetEntries ("tt-b"), e => e.Operation == PackageOperation.Removal && e.Old.Version == "1.0");

			PackageInfo [] installs, removals;
			Packages.GetRollbackActions (Packages.LookupCheckPoint ("tt-cp").Date, out installs, out removals);
			Assert.Equal (new [] { "tt-a", "tt-b" }, installs.Select (p => p.Name).OrderBy (n => n));
			Assert.Empty (removals);
			// Without an answer rug makes no transaction, so the next one is not held up.
			Assert.Contains ("Transaction Cancelled.", Rug ("rollback tt-cp").Output);

			Assert.EndsWith ("Transaction Finished\n", Rug ("rollback tt-cp", "y\n").Output);
			Assert.True (Installed ("tt-a") && Installed ("tt-b"));
			Assert.Equal ("changed by hand\n", File.ReadAllText ("/usr/share/tt-b/tt-b.txt"));
			foreach (string backup in Directory.GetFiles (backups).Except (kept))
				File.Delete (backup);
		}
	}

	/// <summary>
	/// How the daemon reads the progress lines of the transact helper.
	/// </summary>
	public class TransactProgressLineTests
	{
		static Progress Parse (Action<string, string> mediaRequired, params string [] lines)
		{
			// Reached by name through reflection, so renaming the type, event or method fails only
			// at run time.
			Type type = typeof (RedCarpetBackend).GetNestedType ("RCTransactionProgress", BindingFlags.NonPublic);
			object progress = Activator.CreateInstance (type, true);
			if (mediaRequired != null)
				type.GetEvent ("MediaRequired").AddEventHandler (progress, new MediaChangeRequired (mediaRequired));
			MethodInfo parse = type.GetMethod ("ParseProgressLine", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (string line in lines)
				parse.Invoke (progress, new object [] { line });
			return (Progress) progress;
		}

		[Fact]
		public void StepAndProgressLinesMoveTheBarWithinTheSteps ()
		{
			Progress p = Parse (null, "0|4", "1|2|2|tt-a");
			Assert.Equal (25, p.Percent);
			Assert.Equal ("Install 'tt-a'", p.Message);

			p = Parse (null, "0|4", "1|2|3|tt-a", "2|50|100", "4");
			// Four steps make each worth 25; half of the step in progress adds 12.5, so 37.5.
			Assert.Equal (37.5, p.Percent);
			Assert.Equal (ProgressStatus.Running, p.Status);
		}

		[Fact]
		public void FailureLineFailsAtOnceAndMalformedLinesAreOnlyLogged ()
		{
			// Only the last line fails the progress. Every line before it must be logged without
			// failing or throwing.
			Progress p = Parse (null, "0|2", "5", "5|note", "3|a|b", "2|1", "junk", "3|rpm failed");
			Assert.Equal (ProgressStatus.Failed, p.Status);
			Assert.Equal ("rpm failed", p.Message);
		}

		[Fact]
		public void MediaChangeLineAsksForTheMedia ()
		{
			string asked = null;
			// The handler gets the label and the message as separate arguments.
			Parse ((label, message) => asked = label + "/" + message, "10|CD 2", "10|CD 2|Disk two");
			Assert.Equal ("CD 2/Disk two", asked);
		}
	}
}
