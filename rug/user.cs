/*
 * Three user-management commands built on IIdentityManager, obtained through Activate. user-list
 * prints each identity's name and privilege string. user-add builds a privilege string from the
 * arguments or, when only a username is given, from an interactive prompt seeded with "view".
 * user-edit runs the same prompt seeded with the user's current privileges and writes the result
 * back through Update. A privilege string is either comma-separated lowercase privilege names or
 * the single word "superuser".
 */
using System;
using System.Collections;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	class UserListCmd : Command {
		public UserListCmd ()
		{
		}

		public override string Name {
			get {
				return "user-list";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "ul" };
			}
		}

		public override string Description {
			get {
				return GetString ("List users");
			}
		}

		public override string Category {
			get {
				return GetString ("User management");
			}
		}

		public override void Execute ()
		{	
			IIdentityManager idm = (IIdentityManager) Activate ("IIdentityManager", typeof (IIdentityManager));
			IIdentity [] idents = idm.List();

			// A null list is reported as an error rather than shown as an empty table.
			if (idents == null) {
				Error (GetString ("No users found"));
			}

			Formatter f = new Formatter (new string [] { GetString ("Username"), GetString ("Privileges") });

			foreach (IIdentity ident in idents) {
				string [] row = new string [] {
					ident.Name,
					ident.Privs
				};
				f.AddRow (row);
			}
			
			Console.WriteLine (f.ToString ());
		}
	}

	class UserAddCmd : Command {

		///////////////////////////////////////////////////////////////
		// 'User-Add' command

		[Option ("Replace the user if they already exist",
			 'r', "replace")]
		public bool replace;

		public UserAddCmd ()
		{
		}

		public override string Name {
			get {
				return "user-add";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "ua" };
			}
		}
		
		public override string Description {
			get {
				return GetString ("Add a new user");
			}
		}

		public override string Arguments {
			get {
				return "<username> <privilege> <privilege> ...";
			}
		}

		public override string Category {
			get {
				return GetString ("User management");
			}
		}

		/// <summary>
		/// Reads privileges from the arguments after the username, trimmed, lowercased and checked
		/// against the manager's list. "superuser" anywhere ends the scan and is returned alone, so
		/// "bob view superuser" gives "superuser". When both names are valid, "bob view install"
		/// gives "view,install".
		/// </summary>
		string PrivsFromArgs (string [] valid_privs)
		{
			string new_privs = "";
			
			for (int i = 1; i < RemainingArguments.Length; i++) {
				string val = RemainingArguments[i].Trim().ToLower();
				
				if (val == "superuser") {
					return val;
				} else if (Array.IndexOf (valid_privs, val) >= 0) {
					// A comma precedes every privilege except the one at argument position 1.
					if (i > 1) {
						new_privs += ",";
					}
					
					new_privs += val;
				} else {
					Error (GetString ("Invalid privilege '{0}'"), val);
				}
			}
			
			return new_privs;
		}

		/// <summary>
		/// Lets the user toggle privileges at a prompt and returns the resulting string, or null
		/// when input ends. valid_privs is sorted in place, so the caller's array is reordered.
		/// </summary>
		public static string PrivsInteractive (string [] valid_privs, string current_privs_string)
		{
			Console.WriteLine ("\n" + GetString ("At the prompt, type +/- followed by a privilege name to add/remove"));
			Console.WriteLine (GetString ("that privilege.  To accept the current set of privileges, press return."));
			Console.WriteLine ("\n" + GetString ("Current Privileges:"));

			bool super = false;
			Hashtable current_privs = new Hashtable ();
			string [] current = new string [0];

			// Create data structues for:
			// - Checking for valid privs
			// - Figuring out the current privileges of this user
			Array.Sort (valid_privs);
			current_privs_string = current_privs_string.ToLower();
			if (current_privs_string == "superuser") {
				super = true;
			} else {
				// Current names that are not in valid_privs stay in this array but never enter
				// current_privs, so they are dropped from the result.
				current = current_privs_string.Split(',');
				for (int i = 0; i < current.Length; i++) {
					current [i] = current[i].Trim().ToLower();
				}
			}

			// Move over every valid priv, determining if it is
			// set for this user
			foreach (string s in valid_privs) {
				current_privs [s] = false;
				foreach (string c in current) {
					if (s == c) {
						current_privs[s] = true;
						break;
					}
				}
			}

			while (true) {
				Formatter f = new Formatter (2);

				// It looks nicer if we put the formatting down here
				// and not in each valid_privs loop, breaking the
				// workflow.
				foreach (string name in valid_privs) {
					bool enabled = (bool) current_privs [name];

					// While superuser is on, every privilege shows as enabled, but current_privs
					// keeps the individual flags, so '-superuser' restores the earlier set.
					if (super) {
						enabled = true;
					}

					f.AddRow (new object [] { name, enabled });
				}
				f.AddRow (new object [] { "superuser", super });

				Console.WriteLine (f.ToString ());

				// Ask the user what to change
				Console.Write (GetString ("Changes: "));
				string line = Console.ReadLine ();
				// Null means input ended (ctrl-d); an empty line accepts the displayed set.
				if (line == null) {
					// return null if the user enters ctrl-d
					return null;
				} else if (line == "") {
					break;
				}

				// Parse the input
				bool val;
				if (line[0] == '+') {
					val = true;
				} else if (line[0] == '-') {
					val = false;
				} else {
					Console.WriteLine (GetString ("Ignoring invalid privilege setting '{0}'"), line);
					continue;
				}

				// The rest of the line is not trimmed, so '+ view' is rejected as invalid, while
				// '+VIEW' matches after lowercasing.
				string priv = line.Substring(1).ToLower();

				// Set the privilege if found (validate user input)
				if (priv == "superuser") {
					super = val;
				} else if (current_privs.ContainsKey (priv)) {
					current_privs [priv] = val;
				} else {
					Console.WriteLine (GetString ("Ignoring invalid privilege setting '{0}'"), line);
				}
			}

			// Generate the current privs string
			string new_privs = "";

			if (super) {
				new_privs = "superuser";
			} else {
				// Names follow the Hashtable's key order, not the sorted display order. With
				// superuser on, the result is just "superuser".
				foreach (string pk in current_privs.Keys) {
					if ((bool) current_privs[pk]) {
						if (new_privs.Length > 0) {
							new_privs += ",";
						}
						new_privs += pk;
					}
				}
			}

			return new_privs;
		}

		public override void Execute ()
		{
			IIdentityManager idm = (IIdentityManager) Activate ("IIdentityManager", typeof (IIdentityManager));
			string username;

			// Make sure they specified a username
			if (RemainingArguments.Length < 1) {
				// With no username argument, the name is read from the console. The
				// privilege-count check below is then false, so the interactive prompt runs.
				Console.Write(GetString ("Username: "));
				username = Console.ReadLine ();
			} else {
				username = RemainingArguments[0];
			}

			// Check if the user already exists (overwrite the user if 'replace' passed in)
			string privs;
			IIdentity ident = idm.Lookup (username);
			// An existing user is rejected unless -r or --replace was given.
			if (! replace && ident != null) {
				Error (GetString ("User '{0}' already exists."), username);
			}

			// Validate the privileges passed in or do interactive add
			if (RemainingArguments.Length > 1) {
				privs = PrivsFromArgs (idm.Privileges);
			} else {
				// Interactive adds start with "view" already set, provided "view" is a valid
				// privilege.
				privs = PrivsInteractive (idm.Privileges, "view");
			}

			if (privs == null) {
				// return null if the user enters ctrl-d
				Exit (1);
			}

			idm.AddIdentity (username, null, privs);
		}
	}

	class UserEditCmd : Command {

		public UserEditCmd ()
		{
		}

		public override string Name {
			get {
				return "user-edit";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "ue" };
			}
		}
		
		public override string Description {
			get {
				return GetString ("Edit an existing user");
			}
		}

		public override string Arguments {
			get {
				return "<username> ...";
			}
		}

		public override string Category {
			get {
				return GetString ("User management");
			}
		}

		public override void Execute ()
		{
			// Make sure they specified a username
			if (RemainingArguments.Length < 1) {
				Error (GetString ("No username was specified."));
			}

			// Figure out if that user exists
			string username = RemainingArguments[0];

			IIdentityManager idm = (IIdentityManager) Activate ("IIdentityManager", typeof (IIdentityManager));

			IIdentity idn = idm.Lookup (username);
			if (idn == null) {
				Error (GetString ("Unknown user '{0}'"), username);
			}
			
			// The prompt starts from the stored privilege string, so pressing return keeps it,
			// apart from dropping unknown names and possibly reordering.
			string privs = UserAddCmd.PrivsInteractive (idm.Privileges, idn.Privs);
			if (privs == null) {
				// the user entered ctrl-d
				Exit (1);
			}

			// Only the privileges change; the whole identity object is then written back through
			// Update.
			idn.Privs = privs;
			idm.Update (idn);
		}
	}
}
