/*
 * Appends bundle history lines to one shared file, through a single lazily created instance. The
 * first access creates the directory if it is absent. Each Write opens the file in append mode,
 * writes one line per entry from its ToString, and closes it, all under a lock on the instance.
 * GetFiles lists the history file and its rotated copies.
 */
using System.IO;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto
{
	public sealed class BundleLog 
	{
		static readonly string TALDETO_LOG_DIR = "/var/lib/taldeto";
		static readonly string LOG_FILE =
			Path.Combine (TALDETO_LOG_DIR, "bundle-history");
		
		private static BundleLog global = null;
		
		public static BundleLog Instance 
		{
			get {
				if (global == null)
					global = new BundleLog ();
				return global;
			}
		}
	
		private BundleLog () 
		{
			if (!Directory.Exists (TALDETO_LOG_DIR)) {
				Directory.CreateDirectory (TALDETO_LOG_DIR);
				// The mode is applied only when this code creates the directory: the owner gets
				// full access, and group and others get read and search.
				Mono.Unix.Native.Syscall.chmod (TALDETO_LOG_DIR,
					Mono.Unix.Native.FilePermissions.S_IRWXU |
					Mono.Unix.Native.FilePermissions.S_IRGRP | Mono.Unix.Native.FilePermissions.S_IXGRP |
					Mono.Unix.Native.FilePermissions.S_IROTH | Mono.Unix.Native.FilePermissions.S_IXOTH);
			}
		}
	
		public void Write (BundleLogEntry entry) 
		{
			lock (this) {
				using (StreamWriter writer = File.AppendText (LOG_FILE)) {
					writer.WriteLine (entry.ToString ());
				}
			}
		}
		
		public void Write (BundleLogEntry[] entries) 
		{
			lock (this) {
				using (StreamWriter writer = File.AppendText (LOG_FILE)) {
					foreach (BundleLogEntry entry in entries) {
						writer.WriteLine (entry.ToString ());
					}
				}
			}
		}
		/// <summary>
		/// Walks filename, filename.0, filename.1 and so on, stopping at the first one that is
		/// missing. Example: with bundle-history and bundle-history.0 present but no .1, the result
		/// holds two files. If the base file is missing, the result is empty even when numbered
		/// copies exist.
		/// </summary>
		private string[] GetRotatedFiles (string filename) 
		{
			System.Collections.ArrayList files = new System.Collections.ArrayList ();
			int rotatedNum = 0;
			string name = filename;
			while (File.Exists (name)) {
				files.Add (name);
				name = filename + "." + rotatedNum.ToString ();
				rotatedNum++;
			}
			return (string[]) files.ToArray (typeof (string));
		}
		public string[] GetFiles ()
		{
			return GetRotatedFiles (LOG_FILE);
		}
	}
}
