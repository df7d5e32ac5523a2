/*
 * Returns the resident set size of the current process in kB. It scans /proc/<pid>/status for the
 * first VmRSS line and returns 0 when no line matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Novell.Talsario.Taldeto {
	class ProcReader {

		public static long GetRssSize ()
		{
			string procfilename = String.Format ("/proc/{0}/status", Process.GetCurrentProcess ().Id);
			Stream procfile;
			long rss_size = 0;

			procfile = new FileStream (procfilename, FileMode.Open, FileAccess.Read, FileShare.Read);

			using (TextReader f = new StreamReader (procfile)) {
				string line = null;
				Regex regex = new Regex ("^VmRSS:\\s+(\\d+)\\s+kB$");

				while ((line = f.ReadLine ()) != null) {
					Match match = regex.Match (line);
					if (! match.Success) {
						continue;
					}

					GroupCollection groups = match.Groups;

					// For the line "VmRSS:   12345 kB", group 1 is 12345.
					rss_size = Convert.ToInt64 (groups [1].ToString ());

					break;
				}
			}

			return rss_size;
		}
	}
}
