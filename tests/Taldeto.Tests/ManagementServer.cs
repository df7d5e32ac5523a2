using System;
using System.Diagnostics;
using System.IO;

namespace Taldeto.Tests
{
	/// <summary>
	/// The management server stand-in (stubs/management-server/server.py) serving a copy of the
	/// given test data folder (by default ManagementServer) from a temporary directory, on a free
	/// loopback port. The data names the daemon's target @target@; the copy names the running
	/// daemon's, in paths and contents.
	/// </summary>
	public class ManagementServer : IDisposable
	{
		const string TargetName = "@target@";
		Process process;

		public ManagementServer (string folder = "ManagementServer")
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists (Path.Combine (root, "taldeto.slnx")))
				root = Path.GetDirectoryName (root.TrimEnd ('/'));

			Directory = Path.Combine (Path.GetTempPath (), "management-server-" + Guid.NewGuid ().ToString ("N"));
			string data = Path.Combine (root, "tests/Taldeto.Tests/" + folder);
			foreach (string file in System.IO.Directory.GetFiles (data, "*", SearchOption.AllDirectories)) {
				string to = Directory + file.Substring (data.Length).Replace (TargetName, Daemon.Target);
				System.IO.Directory.CreateDirectory (Path.GetDirectoryName (to));
				File.WriteAllText (to, File.ReadAllText (file).Replace (TargetName, Daemon.Target));
			}

			ProcessStartInfo info = new ProcessStartInfo ("python3", Path.Combine (root, "stubs/management-server/server.py") + " " + Directory);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			process = Process.Start (info);
			Port = Int32.Parse (process.StandardOutput.ReadLine ());
		}

		public string Directory { get; private set; }

		public int Port { get; private set; }

		public string Uri {
			get { return "https://127.0.0.1:" + Port + "/"; }
		}

		/// <summary>
		/// The requests seen so far, one line each, fields separated by tabs (see server.py).
		/// </summary>
		public string [] Log {
			get {
				string path = Path.Combine (Directory, "server.log");
				return File.Exists (path) ? File.ReadAllLines (path) : new string [0];
			}
		}

		public void Write (string path, string content)
		{
			File.WriteAllText (Path.Combine (Directory, path), content);
		}

		public void Dispose ()
		{
			Run.Program ("kill", "-TERM " + process.Id);
			process.WaitForExit ();
			System.IO.Directory.Delete (Directory, true);
		}
	}
}
