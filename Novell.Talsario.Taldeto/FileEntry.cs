/*
 * Describes one bundle file, parsed from a file XML element. It checks the prepared copy against a
 * SHA1 checksum, installs it into the destination directory with the given permissions, and
 * removes it again. Install moves an existing file aside to a .bak.taldeto backup that Remove
 * restores, and Remove also deletes the destination directory when it is left empty. The unpack
 * attribute selects the FileEntryCompressed subclass.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto
{
	[Serializable]
	public class FileEntry
	{
        static readonly ILog log = LogManager.GetLogger(typeof(FileEntry));

		private const string backupExtension = ".bak.taldeto";

		protected string source;
		protected ulong size;
		protected string checksum;
		protected string destination;
		protected FilePermissions permissions;
		/// <summary>
		/// Not serialized, so a deserialized entry has no prepared path until one is set, and
		/// Install throws without it.
		/// </summary>
		[NonSerialized] protected string preparedPath;
		
		public FileEntry ()
		{
		}

		public string Source {
			get { return source; }
		}

		public string PreparedPath {
			get { return preparedPath; }
			set { preparedPath = value; }
		}

		public virtual ulong InstalledSize {
			get { return size; }
		}

		public bool CheckChecksum ()
		{
			using (Stream s = File.OpenRead (preparedPath)) {
				HashAlgorithm hash = HashAlgorithm.Create ("SHA1");
				byte[] hashbytes = hash.ComputeHash (s);
				string hashstring = "";

				foreach (byte b in hashbytes) {
					// Two lowercase hex digits per byte, so 10 becomes 0a. The stored checksum
					// must therefore be lowercase hex to compare equal.
					hashstring += b.ToString ("x02");
				}

				return hashstring == checksum;
			}
		}

		public virtual void Install ()
		{
			if (preparedPath == null) {
				throw new ApplicationException ();
			}

			CreateDirectories ();

			// Only the file name of source is kept, so source directories are not reproduced under
			// destination.
			string destpath = Path.Combine (destination, Path.GetFileName (source));

			Backup (destpath);
			File.Copy (preparedPath, destpath, true);
			Syscall.chmod (destpath, permissions);
		}

		public virtual void Remove ()
		{
			string file = Path.Combine (destination, Path.GetFileName (source));

			if (File.Exists (file)) {
				File.Delete (file);
			}

			RestoreBackup (file);
			DeleteDirectories ();
		}

		protected void Backup (string filename)
		{
			if (File.Exists (filename)) {
				string backup = filename + backupExtension;
				// An existing backup is kept, so repeated installs preserve the first original
				// file.
				if (! File.Exists (backup)) {
					File.Move (filename, backup);
				}
			}
		}

		protected void RestoreBackup (string filename)
		{
			string backup = filename + backupExtension;
			if (File.Exists (backup)) {
				File.Move (backup, filename);
			}
		}

		protected void CreateDirectories ()
		{
			if (! Directory.Exists (destination)) {
				Directory.CreateDirectory (destination);
			}
		}

		protected void DeleteDirectories (string dir)
		{
			if (! Directory.Exists (dir)) {
				return;
			}
			
			string [] dirContents = Directory.GetFileSystemEntries (dir);
			
			// if there were no files in this directory, delete it
			if (dirContents == null || dirContents.Length < 1) {
				// Non-recursive and limited to this one directory; parent directories are left
				// even if empty.
				Directory.Delete (dir, false);
			}
		}
		
		protected void DeleteDirectories ()
		{
			DeleteDirectories (destination);
		}

		public static FileEntry FromXml (XmlTextReader reader)
		{
			if (reader.LocalName != "file") {
				return null;
			}

			FileEntry file;

			// A missing or unrecognized unpack value makes ParseBoolean throw, so the whole entry
			// fails.
			bool unpack = ParseBoolean (reader ["unpack"]);
			if (unpack) {
				file = new FileEntryCompressed ();
			} else {
				file = new FileEntry ();
			}

			file.source = reader ["source"];
			file.size = Convert.ToUInt64 (reader ["size"]);
			file.checksum = reader ["checksum"];
			file.destination = reader ["destination"];
			file.permissions = ParsePermissions (reader ["permissions"]);
			
			return file;
		}

		private static FilePermissions ParsePermissions (String input) {
			int mask;

			try { 
				// Parsed as octal, so "0755" gives 493. A string that fails to parse falls back to
				// 0644, which is 420.
				mask = Convert.ToInt32 (input, 8);
			} catch (Exception) {
                log.Info(String.Format("Invalid permission '{0}', falling back to 0644", input));
				mask = Convert.ToInt32 ("0644", 8);
			}

			return (FilePermissions)mask;
		}

		private static bool ParseBoolean (String input)
		{
			// Accepts 0 and 1, and false and true in any letter case.
			if (input == "0" || String.Compare (input, "false", true) == 0) 
			{
				return false;
			}
			else if (input == "1" || String.Compare (input, "true", true) == 0) 
			{
				return true;
			}
			else 
			{
				throw new ZenException (GettextCatalog.GetString ("Invalid boolean '{0}'"), input);
			}
		}
	}
}
