using System;
using System.IO;
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	[Collection ("daemon")]
	public class RugTests
	{
		Daemon daemon;

		public RugTests (Daemon daemon)
		{
			this.daemon = daemon;
			daemon.Start ();
		}

		[Fact]
		public void HelpListsCommandsByCategoryAndUnknownWordsFail ()
		{
			ProcessResult r = daemon.Rug ("--help");
			Assert.Equal (0, r.ExitCode);
			Assert.Contains ("Preference management:", r.Output);
			Assert.Contains ("Bundle management:", r.Output);
			Assert.Contains ("--no-descriptions", daemon.Rug ("get-prefs", "--help").Output);

			Assert.Equal (1, daemon.Rug ("frobnicate").ExitCode);
			Assert.Equal (1, daemon.Rug ("--frobnicate", "get-prefs").ExitCode);
		}

		[Fact]
		public void PreferencesAreReadChangedCheckedAndKept ()
		{
			ProcessResult all = daemon.Rug ("get-prefs");
			Assert.Contains ("Tries of a download", all.Output);
			Assert.DoesNotContain ("Tries of a download", daemon.Rug ("get-prefs", "-d").Output);

			daemon.Rug ("set-prefs", "max-retries", "3");
			ProcessResult set = daemon.Rug ("set-prefs", "max-retries", "4");
			Assert.Equal (0, set.ExitCode);
			Assert.Contains ("Preference 'max-retries' changed from '3' to '4'", set.Output);
			daemon.Restart ();
			Assert.Matches (@"max-retries\s+\|\s+4", daemon.Rug ("get-prefs", "max-retries").Output);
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
			Assert.Equal (0, daemon.Rug ("user-add", "-r", "testuser", "view", "install").ExitCode);
			ProcessResult edit = Run.Program ("/usr/bin/rug", "user-edit testuser", "+lock\n-install\n\n");
			Assert.Equal (0, edit.ExitCode);

			daemon.Restart ();
			Assert.Matches (@"testuser\s+\|\s+lock, view", daemon.Rug ("user-list").Output);
		}

		[Fact]
		public void OtherLocalUsersMayReadButNotChangePreferences ()
		{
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
			File.WriteAllText (Path.Combine (home, ".rugrc"), "get-prefs -d\n");

			Assert.DoesNotContain ("Tries of a download", Run.Program ("/usr/bin/rug", "get-prefs", null, "HOME=" + home).Output);
			Assert.Contains ("Tries of a download", Run.Program ("/usr/bin/rug", "--ignore-rc-file get-prefs", null, "HOME=" + home).Output);

			ProcessResult debug = Run.Program ("/usr/bin/rug", "set-prefs no-such-pref 1", null, "RUG_ARGS=--debug");
			Assert.Contains (" at ", debug.Error);
			Assert.DoesNotContain (" at ", Run.Program ("/usr/bin/rug", "--ignore-env set-prefs no-such-pref 1", null, "RUG_ARGS=--debug").Error);
		}

		[Fact]
		public void PrivilegeListsParseAndPrintInOrder ()
		{
			PrivilegeManager pm = PrivilegeManager.Instance;
			Assert.Equal ("install, view", pm.ToString (pm.FromString ("view, INSTALL")));
			Assert.Equal (pm.FromString ("view"), pm.FromString ("view, no-such-priv"));
			long all = pm.FromString ("superuser");
			Assert.Equal (all, all | pm.FromString ("lock, refresh, trusted"));
		}
	}
}
