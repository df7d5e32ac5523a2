/*
 * Keeps users and their privileges in one flat file. List reads and parses the whole file on every
 * call, and Lookup, Update and Remove all build on List. Update and Remove rewrite the whole file
 * through Save. List and Save both lock on the PasswordBackend type, so a read and a write in this
 * process never overlap, even across instances.
 */
using System;
using System.Collections;
using System.IO;

using Mono.Unix.Native;
using log4net;

namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// A source of users and their privileges for the IdentityManager.
	/// </summary>
	public interface IIdentityBackend {
		Identity Lookup (string username);
		Identity [] List ();
		bool IsEditable { get; }
		bool Update (Identity id);
		bool Remove (Identity id);
	}

	/// <summary>
	/// Users kept in a file readable by root only, one "username:password:privs" line each, as
	/// Identity.ToString writes them.
	/// </summary>
	public class PasswordBackend : IIdentityBackend {
		static readonly ILog log = LogManager.GetLogger (typeof (PasswordBackend));

		public static readonly string PasswordFile = "/etc/taldeto/passwd";

		public bool IsEditable {
			get { return true; }
		}

		public Identity Lookup (string username)
		{
			foreach (Identity id in List ()) {
				// Names are compared exactly and case-sensitively; if a name appears twice, the
				// first line read wins.
				if (id.Name == username)
					return id;
			}
			return null;
		}

		public Identity [] List ()
		{
			ArrayList list = new ArrayList ();

			lock (typeof (PasswordBackend)) {
				if (File.Exists (PasswordFile)) {
					foreach (string line in File.ReadAllLines (PasswordFile)) {
						// A line with the wrong number of fields is skipped without a log entry:
						// 'bob:pw' gives 2 parts, and a password containing ':' gives 4.
						string [] parts = line.Split (':');
						if (parts.Length != 3)
							continue;

						// A line whose values Identity refuses with an ArgumentException is logged
						// and skipped rather than failing the whole list.
						try {
							Identity id = new Identity ();
							id.Name = parts [0];
							id.Password = parts [1];
							id.Privs = parts [2];
							list.Add (id);
						} catch (ArgumentException e) {
							log.Warn (String.Format ("Ignoring user line '{0}': {1}", line, e.Message));
						}
					}
				}
			}

			return (Identity []) list.ToArray (typeof (Identity));
		}

		public bool Update (Identity id)
		{
			ArrayList list = new ArrayList ();
			foreach (Identity i in List ()) {
				if (i.Name != id.Name)
					list.Add (i);
			}
			// Any entry with the same name was dropped above, so an update moves the user to the
			// end of the file.
			list.Add (id);
			return Save (list);
		}

		public bool Remove (Identity id)
		{
			ArrayList list = new ArrayList ();
			bool found = false;
			foreach (Identity i in List ()) {
				if (i.Name != id.Name)
					list.Add (i);
				else
					found = true;
			}
			// When no entry had the name, the short-circuit returns false and the file is left
			// untouched.
			return found && Save (list);
		}

		bool Save (ArrayList list)
		{
			lock (typeof (PasswordBackend)) {
				// Creates the parent directory on the first save.
				Directory.CreateDirectory (Path.GetDirectoryName (PasswordFile));
				using (StreamWriter writer = new StreamWriter (PasswordFile)) {
					foreach (Identity id in list)
						writer.WriteLine (id.ToString ());
				}
				// Restricts the file to owner read and write, applied after it has been written.
				Syscall.chmod (PasswordFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
			}
			// Returns true whenever no exception escapes; write failures reach the caller as
			// exceptions, not as false.
			return true;
		}
	}
}
