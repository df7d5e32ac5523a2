/*
 * Rolls installed packages back to a point in time, given as either a check-point name or a date.
 * Execute resolves the arguments to a date and asks the package manager which packages would be
 * installed and removed. It shows that plan, and after confirmation it starts a rollback
 * transaction and renders its download and transaction progress. ParseDate is public and static so
 * that other commands, such as checkpoint-add, parse dates the same way.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	class RollbackCommand : TransactionCommand {
		[Option ("Only download packages", 'd', "download-only")]
		public bool downloadOnly = false;

		public RollbackCommand () { }


		public override string Name {
			get { return "rollback"; }
		}

		public override string[] Aliases {
			get { return new string[] { "ro" }; }
		}

		public override string Arguments {
			get { return "<date or check point>"; }
		}

		public override string Description {
			get { return GetString ("Rollback packages to a specified date"); }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}

		public static DateTime ParseDate (string str)
		{
			// Formats are tried in order and the first match wins. The null provider means the
			// current culture's conventions apply, so the single-letter standard patterns depend
			// on locale.
			string[] formats = {
				"d", "D", "f", "F", "g", "G",
				"m", "t", "T", "U", "y",
				"ddd MMM d H:m:s yyyy",
				"ddd MMM d H:m:s z yyyy",
				"yyyy MMM d ddd H:m:s",
				"yyyy MMM d ddd H:m:s z",
				"d MMM yyyy",
				"d MMM yyyy H:m:s",
				"d MMM yyyy H:m:s z",
				"yy-M-d",
				"yyyy-M-d",
				"yy-M-d H:m:s",
				"yyyy-M-d H:m:s",
				"yy-M-d h:m:s tt",
				"yyyy-M-d h:m:s tt",
				"H:m:s",
				"H:m",
				"h:m:s tt",
				"h:m tt"
			};

			// The lazy group followed by s* strips a plural ending, so "3 days ago" gives n = 3
			// and interval "day".
			Regex r = new Regex ("^(\\d+)\\s+(.+?)s*\\s+ago$");
			Match m = r.Match (str);

			// "3 days ago"
			if (m.Success) {
				GroupCollection gc = m.Groups;
				int n = Convert.ToInt32 (gc[1].Value);     // amount
				string interval = gc[2].Value;   // type

				Hashtable interval_secs = new Hashtable ();
				interval_secs["second"] = 1;
				interval_secs["minute"] = 60;
				interval_secs["hour"]   = 3600;
				interval_secs["day"]    = 86400;
				interval_secs["week"]   = 604800;
				interval_secs["month"]  = 2592000;
				interval_secs["year"]   = 31536000;

				if (interval_secs.Contains (interval)) {
					DateTime d = DateTime.Now;
					// For "3 days ago" the span is 86400 * 3 = 259200 seconds, so the result is
					// now minus three days. A month counts as a fixed 30 days and a year as 365.
					// Unknown units fail the Contains check above and fall through to the format
					// list.
					TimeSpan ts = new TimeSpan (0, 0, 0, (int)interval_secs[interval] * n);
					return d - ts;
				}
			}

			foreach (string fmt in formats) {
				try {
					return DateTime.ParseExact (str, fmt, null);
				} catch (FormatException) {
					continue;
				} catch {
					// Any exception other than FormatException reports an error, then the loop
					// keeps trying the remaining formats.
					Error ("Could not parse date/time.");
					continue;
				}
			}

			Error (GetString ("Could not parse date/time:") + " \"" + str + "\".");
			// A method that returns DateTime must end in return or throw, so this throw gives the
			// path after Error an ending.
			throw new Exception ("Error parsing date.");
		}

		public override void Execute ()
		{
			if (RemainingArguments.Length == 0) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			IPreferenceManager pmgr = (IPreferenceManager) Activate ("IPreferenceManager",
										 typeof (IPreferenceManager));

			if (! (bool)pmgr.GetValue ("rollback")) {
				Error (GetString ("Rollback is not enabled."));
			}

			IPackageManager pkgMan = PackageManager;

			DateTime date;
			// The joined arguments are looked up as a check point first, so a check point whose
			// name would also parse as a date takes precedence.
			CheckPoint checkpoint = pkgMan.LookupCheckPoint (String.Join (" ", RemainingArguments));

			if (! checkpoint.Equals (CheckPoint.Empty)) 
				date = checkpoint.Date;
			else 
				date = ParseDate (String.Join (" ", RemainingArguments));

			TransactionFlags flags = 0;
			// Download-only wins when both it and the inherited dry-run flag are set.
			if (downloadOnly)
				flags = TransactionFlags.DownloadOnly;
			else if (dryrun)
				flags = TransactionFlags.DryRun;

			PackageInfo[] installs, removals;
			pkgMan.GetRollbackActions (date, out installs, out removals);

			// An empty plan exits before the confirmation prompt.
			if (installs.Length == 0 && removals.Length == 0) {
				Console.WriteLine (GetString ("There are no rollback actions to perform."));
				Exit (0);
			}

			Console.Write (GetString ("Rolling back to: "));
			Console.WriteLine (date);

			if (installs.Length > 0) {
				Console.WriteLine (GetString ("\nThe following packages will be installed:"));
				foreach (ResolvableInfo pkg in installs)
					Console.WriteLine ("\t{0}-{1}", pkg.Name, pkg.Version);
				Console.WriteLine ();
			}

			if (removals.Length > 0) {
				Console.WriteLine (GetString ("\nThe following packages will be removed:"));
				foreach (ResolvableInfo pkg in removals)
					Console.WriteLine ("\t{0}-{1}", pkg.Name, pkg.Version);
				Console.WriteLine ();
			}

			// The yes letter is localized, and the answer is lower-cased before the comparison.
			// Any other answer, including a blank line, cancels.
			string queryLetter = GetString ("y");
			Console.Write (GetString ("Proceed with transaction? ({0}/N) "), queryLetter);
			string answer = Console.ReadLine ();
			// ReadLine returns null at end of input, which cancels too.
			if (answer == null || answer.ToLower () != queryLetter) {
				Console.WriteLine (GetString ("Transaction Cancelled."));
				return;
			}

			// The transaction is made only after the answer: from then on it holds the daemon's
			// transaction lock until it has run.
			ITransaction trans = pkgMan.Rollback (date, flags);
			trans.Start ();

			// The transaction phase is rendered only if the download phase succeeded.
			ProgressStatus status = ProgressRenderer.Render (trans.DownloadProgress);
			if (status != ProgressStatus.Succeeded) {
				Console.WriteLine (GetString("Download failed: ") + trans.DownloadProgress.Message);
				return;
			}

			status = ProgressRenderer.RenderTransaction (trans);
			if (status == ProgressStatus.Succeeded) {
				Console.WriteLine (GetString ("Transaction Finished"));
			} else {
				Console.WriteLine (GetString ("Transaction failed: ") + trans.TransactionProgress.Message);
			}
		}
	}
}
