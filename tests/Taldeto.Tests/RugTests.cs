/*
 * Runs the rug command-line program against the shared daemon and checks its output, error text
 * and exit codes. It covers help, reading, changing and keeping preferences, editing user
 * privileges, access by another local account, and extra arguments from the rc file and RUG_ARGS.
 * It also lists products and patches from zypp sources the test writes and mounts itself. Each
 * test starts from a running daemon. Tests that change shared state undo it: max-retries goes back
 * to 3, and the zypp sources are unmounted and deleted in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// Tests in the same xUnit collection never run in parallel, so they do not race on the one
	/// daemon and its preferences.
	/// </summary>
	[Collection ("daemon")]
	public class RugTests
	{
		Daemon daemon;

		public RugTests (Daemon daemon)
		{
			this.daemon = daemon;
			// xUnit builds a new instance for each test, so this runs before every test; an
			// earlier test may have restarted or stopped the daemon.
			daemon.Start ();
		}

		[Fact]
		public void HelpListsCommandsByCategoryAndUnknownWordsFail ()
		{
			ProcessResult r = daemon.Rug ("--help");
			Assert.Equal (0, r.ExitCode);
			Assert.Contains ("Preference management:", r.Output);
			Assert.Contains ("Bundle management:", r.Output);
			// Help for a single command lists that command's own options.
			Assert.Contains ("--no-descriptions", daemon.Rug ("get-prefs", "--help").Output);

			// An unknown command word and an unknown global option both end with exit code 1.
			Assert.Equal (1, daemon.Rug ("frobnicate").ExitCode);
			Assert.Equal (1, daemon.Rug ("--frobnicate", "get-prefs").ExitCode);
		}

		[Fact]
		public void PreferencesAreReadChangedCheckedAndKept ()
		{
			ProcessResult all = daemon.Rug ("get-prefs");
			Assert.Contains ("Tries of a download", all.Output);
			// The -d option drops the description column, so the max-retries description text
			// disappears.
			Assert.DoesNotContain ("Tries of a download", daemon.Rug ("get-prefs", "-d").Output);

			// This gives the preference a known old value, so the change message below reads '3'
			// to '4' whatever earlier tests left.
			daemon.Rug ("set-prefs", "max-retries", "3");
			ProcessResult set = daemon.Rug ("set-prefs", "max-retries", "4");
			Assert.Equal (0, set.ExitCode);
			Assert.Contains ("Preference 'max-retries' changed from '3' to '4'", set.Output);
			// The value is read back after a restart, which proves it was stored and not only held
			// in memory.
			daemon.Restart ();
			Assert.Matches (@"max-retries\s+\|\s+4", daemon.Rug ("get-prefs", "max-retries").Output);
			// This puts max-retries back to the value the change started from.
			daemon.Rug ("set-prefs", "max-retries", "3");

			ProcessResult wrong = daemon.Rug ("set-prefs", "max-retries", "many");
			Assert.Equal (1, wrong.ExitCode);
			Assert.StartsWith ("ERROR: Invalid value", wrong.Error);
			ProcessResult unknown = daemon.Rug ("set-prefs", "no-such-pref", "1");
			Assert.Equal (1, unknown.ExitCode);
			Assert.StartsWith ("ERROR: Invalid preference", unknown.Error);
		}

		[Fact]
		public void UsersAreAddedEditedAndKept ()
		{
			// The user starts with view and install.
			Assert.Equal (0, daemon.Rug ("user-add", "-r", "testuser", "view", "install").ExitCode);
			// user-edit reads changes from standard input, one per line, and an empty line ends
			// the input: +lock adds lock and -install removes install, leaving lock and view.
			ProcessResult edit = Run.Program ("/usr/bin/rug", "user-edit testuser", "+lock\n-install\n\n");
			Assert.Equal (0, edit.ExitCode);

			daemon.Restart ();
			// Privileges print comma-separated in name order, so lock comes before view.
			Assert.Matches (@"testuser\s+\|\s+lock, view", daemon.Rug ("user-list").Output);
		}

		[Fact]
		public void OtherLocalUsersMayReadButNotChangePreferences ()
		{
			// runuser only works when the tests run as root; nobody stands for an unprivileged
			// local account.
			ProcessResult get = Run.Program ("runuser", "-u nobody -- /usr/bin/rug get-prefs max-retries");
			Assert.Equal (0, get.ExitCode);
			Assert.Contains ("max-retries", get.Output);

			ProcessResult set = Run.Program ("runuser", "-u nobody -- /usr/bin/rug set-prefs max-retries 9");
			Assert.Equal (1, set.ExitCode);
			Assert.StartsWith ("ERROR: Permission denied", set.Error);
		}

		[Fact]
		public void RcFileAndEnvironmentAddArgumentsUnlessIgnored ()
		{
			string home = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "rug-home")).FullName;
			// The rc file's words are added to every command line, so a plain get-prefs runs as
			// get-prefs -d and loses descriptions.
			File.WriteAllText (Path.Combine (home, ".rugrc"), "get-prefs -d\n");

			Assert.DoesNotContain ("Tries of a download", Run.Program ("/usr/bin/rug", "get-prefs", null, "HOME=" + home).Output);
			Assert.Contains ("Tries of a download", Run.Program ("/usr/bin/rug", "--ignore-rc-file get-prefs", null, "HOME=" + home).Output);

			// --debug from RUG_ARGS adds a stack trace to the error, and " at " picks out its
			// frame lines.
			ProcessResult debug = Run.Program ("/usr/bin/rug", "set-prefs no-such-pref 1", null, "RUG_ARGS=--debug");
			Assert.Contains (" at ", debug.Error);
			Assert.DoesNotContain (" at ", Run.Program ("/usr/bin/rug", "--ignore-env set-prefs no-such-pref 1", null, "RUG_ARGS=--debug").Error);
		}

		/// <summary>
		/// Mounts the zypp source NAME below dir, with the product rp-product if asked and the
		/// patches given as name, version pairs.
		/// </summary>
		static void MountZypp (string dir, string name, bool product, params string [] patches)
		{
			string repodata = Directory.CreateDirectory (Path.Combine (dir, name, "repodata")).FullName, list = "";
			// Patches come in pairs: index i is the name and i + 1 the version. For example,
			// "rp-y", "2", "rp-z", "1" writes rp-y.xml with ver 2 and rp-z.xml with ver 1.
			for (int i = 0; i < patches.Length; i += 2) {
				list += string.Format ("<patch id='{0}'><location href='repodata/{0}.xml'/></patch>", patches [i]);
				File.WriteAllText (Path.Combine (repodata, patches [i] + ".xml"), string.Format ("<patch><name>{0}</name><version ver='{1}' rel='1'/>" +
					"<arch>noarch</arch><category>recommended</category><summary>{0}</summary></patch>", patches [i], patches [i + 1]));
			}
			File.WriteAllText (Path.Combine (repodata, "patches.xml"), "<patches>" + list + "</patches>");
			// product.xml is always written, but repomd.xml below only points to it when product
			// is true.
			File.WriteAllText (Path.Combine (repodata, "product.xml"), "<product><name>rp-product</name><version ver='1' rel='1'/><arch>noarch</arch><summary>p</summary></product>");
			File.WriteAllText (Path.Combine (repodata, "repomd.xml"), "<repomd xmlns='http://linux.duke.edu/metadata/repo'>" +
				"<data type='patches'><location href='repodata/patches.xml'/></data>" +
				(product ? "<data type='product'><location href='repodata/product.xml'/></data>" : "") + "</repomd>");
			Assert.Equal (ProgressStatus.Succeeded, Daemon.Mount ("zypp", "dir://" + Path.Combine (dir, name), "name", name).Status);
		}

		[Fact]
		public void ProductsKeepToTheNamedCatalogsAndPatchesSortByTheColumnAsked ()
		{
			// A fresh GUID-named folder keeps sources from separate runs apart.
			string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "rp-" + Guid.NewGuid ().ToString ("N"))).FullName;
			try {
				// rp-one's patch versions run against their names (rp-y is 2, rp-z is 1), so a
				// sort by version would put rp-z first.
				MountZypp (dir, "rp-one", true, "rp-y", "2", "rp-z", "1");
				MountZypp (dir, "rp-two", false, "rp-x", "3");
				Assert.Contains ("rp-product", daemon.Rug ("products", "rp-one").Output);
				Assert.DoesNotContain ("rp-product", daemon.Rug ("products", "rp-two").Output);
				// By name, not by the version beside it; by catalog, not by name.
				Assert.Matches (@"rp-y[^\n]*\n[^\n]*rp-z", daemon.Rug ("patch-search", "-c", "rp-one", "rp-").Output);
				Assert.Matches (@"rp-one[\s\S]*rp-two", daemon.Rug ("patch-search", "--sort-by-catalog", "rp-").Output);
			} finally {
				// Every service whose URI lies under the folder is unmounted before the folder is
				// deleted.
				foreach (IService s in Daemon.Services.Services.Where (s => s.Uri.Contains (dir)))
					Daemon.Services.Unmount (s.Uri);
				Directory.Delete (dir, true);
			}
		}

		[Fact]
		public void PrivilegeListsParseAndPrintInOrder ()
		{
			PrivilegeManager pm = PrivilegeManager.Instance;
			// Names are matched without regard to case and printed in name order.
			Assert.Equal ("install, view", pm.ToString (pm.FromString ("view, INSTALL")));
			// An unknown name is dropped, not rejected.
			Assert.Equal (pm.FromString ("view"), pm.FromString ("view, no-such-priv"));
			long all = pm.FromString ("superuser");
			// OR-ing in lock, refresh and trusted leaves superuser unchanged, so its bits already
			// hold all three.
			Assert.Equal (all, all | pm.FromString ("lock, refresh, trusted"));
		}
	}
}
