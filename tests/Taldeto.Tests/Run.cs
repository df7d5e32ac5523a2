using System;
using System.Diagnostics;
using System.IO;

namespace Taldeto.Tests
{
	public class ProcessResult
	{
		public int ExitCode;
		public string Output;
		public string Error;
	}

	/// <summary>
	/// Runs programs as their users do and collects what they print.
	/// </summary>
	public static class Run
	{
		public static ProcessResult Mono (string exe, params string [] args)
		{
			string path = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, exe);
			return Program ("mono", path + " " + string.Join (" ", args));
		}

		/// <summary>
		/// Writes NAME.spec into dir and builds it into rpmdir, the .rpm named by nameFormat (rpm's
		/// _build_name_fmt).
		/// </summary>
		public static void RpmBuild (string dir, string rpmdir, string name, string spec, string nameFormat = "%{NAME}.rpm")
		{
			string file = Path.Combine (dir, name + ".spec");
			File.WriteAllText (file, spec);
			ProcessResult r = Program ("rpmbuild", string.Format ("-bb --quiet --define '_topdir {0}/build' --define '_rpmdir {1}'" +
				" --define '_build_name_fmt {2}' {3}", dir, rpmdir, nameFormat, file));
			Xunit.Assert.True (r.ExitCode == 0, r.Error);
		}

		public static ProcessResult Program (string file, string args, string input = null, params string [] env)
		{
			ProcessStartInfo info = new ProcessStartInfo (file, args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.RedirectStandardInput = input != null;
			// NAME=VALUE pairs for the program's environment.
			foreach (string e in env)
				info.EnvironmentVariables [e.Substring (0, e.IndexOf ('='))] = e.Substring (e.IndexOf ('=') + 1);
			using (Process p = Process.Start (info)) {
				if (input != null) {
					p.StandardInput.Write (input);
					p.StandardInput.Close ();
				}
				string output = p.StandardOutput.ReadToEnd ();
				string error = p.StandardError.ReadToEnd ();
				p.WaitForExit ();
				return new ProcessResult { ExitCode = p.ExitCode, Output = output, Error = error };
			}
		}
	}
}
