/*
 * Keeps a process-wide registry of Preference objects keyed by name and checks every read and
 * write against the current principal's roles. It also holds two persistent identifiers that are
 * read from files on disk, or created there. Preferences enter the registry through Add, usually
 * via AutoregisterPreferences, which also makes sure both identifier files exist. The lookup
 * methods fetch a preference by name, test GetPrivilege or SetPrivilege through
 * IPrincipal.IsInRole, and hand the work to the Preference itself. The registry and the two cached
 * identifiers are static fields shared by all callers.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Principal;

using Mono.Unix;
using Mono.Unix.Native;

using log4net;

using Novell.Talsario;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {

	public class PreferenceManager {

		private static readonly ILog log = LogManager.GetLogger (typeof (PreferenceManager));

		/// <summary>
		/// Maps each preference name to its Preference and is filled only through Add, so the first
		/// object registered under a name stays.
		/// </summary>
		private static Hashtable prefs = new Hashtable ();

		/// <summary>
		/// Cached after the first successful GetID and left null when reading or creating the file
		/// fails, so the next call tries again.
		/// </summary>
		private static string deviceid = null;
		private static string secret = null;

		private PreferenceManager ()
		{
		}

		public static Preference[] Preferences {
			get {
				// With no current principal nothing is listed, whereas the lookups below skip the
				// role check when the principal is null.
				IPrincipal p = IdentityManager.Instance.CurrentPrincipal;

				ArrayList list = new ArrayList ();
				foreach (Preference pref in prefs.Values) {
					if (pref.IsVisible && p != null && p.IsInRole (pref.GetPrivilege))
						list.Add (pref);
				}
					   
				return (Preference[]) list.ToArray (typeof (Preference));
			}
		}

		public static void Add (Preference pref)
		{
			// A second preference with an existing name is reported on the console and dropped, so
			// the earlier registration wins.
			if (prefs.ContainsKey (pref.Name))
				Console.WriteLine (GettextCatalog.GetString (
					"Preference collision: Ignoring preference '{0}'"), pref.Name);
			else
				prefs [pref.Name] = pref;
		}

		public static object GetValue (string name)
		{
			if (!prefs.ContainsKey (name))
				throw new ZenException (GettextCatalog.GetString ("Invalid preference"));
				
			Preference pref = (Preference) prefs [name];
			IPrincipal p = IdentityManager.Instance.CurrentPrincipal;
			// An unknown name and a name the caller may not read raise the same message, so the
			// caller cannot tell the two apart. With a null principal the role check is skipped.
			if (p != null && !p.IsInRole (pref.GetPrivilege))
				throw new ZenException (GettextCatalog.GetString ("Invalid preference"));
			
			return pref.GetValue ();
		}

		public static bool GetBoolean (string name)
		{
			if (!prefs.ContainsKey (name))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));
				
			Preference pref = (Preference) prefs [name];
			IPrincipal p = IdentityManager.Instance.CurrentPrincipal;
			if (p != null && !p.IsInRole (pref.GetPrivilege))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));

			// The declared ValueType is checked before the unboxing cast, so a mismatch is
			// reported as an ArgumentException rather than failing in the cast.
			if (pref.ValueType != typeof (bool))
				throw new ArgumentException (GettextCatalog.GetString ("Wrong preference type"));
			
			return (bool) pref.GetValue ();
		}

		public static int GetInteger (string name)
		{
			if (!prefs.ContainsKey (name))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));
				
			Preference pref = (Preference) prefs [name];
			IPrincipal p = IdentityManager.Instance.CurrentPrincipal;
			if (p != null && !p.IsInRole (pref.GetPrivilege))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));

			if (pref.ValueType != typeof (int))
				throw new ArgumentException (GettextCatalog.GetString ("Wrong preference type"));
			
			return (int) pref.GetValue ();
		}

		public static string GetString (string name)
		{
			if (!prefs.ContainsKey (name))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));
				
			Preference pref = (Preference) prefs [name];
			IPrincipal p = IdentityManager.Instance.CurrentPrincipal;
			if (p != null && !p.IsInRole (pref.GetPrivilege))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));

			if (pref.ValueType != typeof (string))
				throw new ArgumentException (GettextCatalog.GetString ("Wrong preference type"));
			
			return (string) pref.GetValue ();
		}


		public static void SetValue (string name, object value)
		{
			if (!prefs.ContainsKey (name))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));
				
			Preference pref = (Preference) prefs [name];
			IPrincipal p = IdentityManager.Instance.CurrentPrincipal;
			// A caller holding GetPrivilege but not SetPrivilege gets "Permission denied". One
			// holding neither gets "Invalid preference", the same reply as for a name that does
			// not exist.
			if (p != null && !p.IsInRole (pref.SetPrivilege)) {
				if (p.IsInRole (pref.GetPrivilege))
					throw new ZenException (GettextCatalog.GetString ("Permission denied"));
				else
					throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));
			}
			
			pref.SetValue (value);
		}

		public static Preference LookupPreference (string name)
		{
			if (!prefs.ContainsKey (name))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));
				
			Preference pref = (Preference) prefs [name];
			IPrincipal p = IdentityManager.Instance.CurrentPrincipal;
			if (p != null && !p.IsInRole (pref.GetPrivilege))
				throw new ArgumentException (GettextCatalog.GetString ("Invalid preference"));

			return pref;
		}

		private static string CreateUuid (string filename, bool worldReadable)
		{
			// Format "N" yields 32 hex digits without dashes, which is the length GetID treats as
			// a complete file.
			string guid = Guid.NewGuid ().ToString ("N");

			if (!Directory.Exists (System.IO.Path.GetDirectoryName (filename)))
				Directory.CreateDirectory (System.IO.Path.GetDirectoryName (filename));
			
			// The file gets its permissions before the ID is written, also when it exists already,
			// so no other user can read the ID in between.
			FilePermissions perm = FilePermissions.S_IRUSR | FilePermissions.S_IWUSR;
			// Owner read/write alone (0600) is used for the secret; adding group and other read
			// gives 0644 for the device ID.
			if (worldReadable)
				perm |= FilePermissions.S_IRGRP | FilePermissions.S_IROTH;
			using (UnixStream us = new UnixFileInfo (filename).Create (perm)) {
				us.Protection = perm;
				using (StreamWriter sw = new StreamWriter (us))
					sw.Write (guid);
			}

			return guid;
		}


		// Retreive the ID from 'filename'.  If 'filename' doesn't exist,
		// create it with a random ID.  If 'filename' *does* exist but is
		// too small to contain an ID, assume that we barfed while writing
		// it and replace it with a random ID.
		private static string GetID (string filename, bool worldReadable)
		{
			string value = null;
			try {
				FileInfo fi = new FileInfo (filename);
				// A file shorter than 32 bytes cannot hold a whole ID, so it is overwritten with a
				// fresh one. Longer files are read as they are: only their first line is used,
				// with NUL padding trimmed.
				if (!fi.Exists || fi.Length < 32)
					value = CreateUuid (filename, worldReadable);
				else {
					using (StreamReader sr = new StreamReader (filename))
						value = sr.ReadLine ().Trim ('\0');
				}
			} catch (Exception e) {
				// Any I/O or permission failure is logged at Info level and yields null instead of
				// throwing.
				log.Info (String.Format ("Failed to create {0}: {1}", filename, e));
			}

			return value;
		}

		public static string GetDeviceID ()
		{
			// The file is read or created only while the cache is null; later calls return the
			// cached string.
			if (deviceid == null)
				deviceid = GetID ("/etc/taldeto/deviceid", /* worldReadable = */ true);
			return deviceid;
		}

		public static string GetSecret ()
		{
			if (secret == null) {
				secret = GetID ("/etc/taldeto/secret", /* worldReadable = */ false);
			}
			return secret;
		}

		public static void AutoregisterPreferences ()
		{
			// GetCallingAssembly returns the assembly whose code called this overload, so a module
			// can register its own preferences with a bare call.
			AutoregisterPreferences (System.Reflection.Assembly.GetCallingAssembly ());
		}
		
		public static void AutoregisterPreferences (System.Reflection.Assembly a)
		{
			// Force creation of 'deviceid' and 'secret' if the don't exist.
			GetDeviceID ();
			GetSecret ();
			
			Type t = typeof (Preference);

			// Each type deriving from Preference at any depth, but not Preference itself, is built
			// through its parameterless constructor and passed to Add, so name collisions follow
			// Add's first-wins rule.
			foreach (Type type in a.GetTypes ()) {
				if (type.IsSubclassOf (t)) {
					Preference p = (Preference) AppDomain.CurrentDomain.CreateInstanceAndUnwrap (
						a.FullName, type.FullName);
					Add (p);
				}
			}
		}
	}
}
