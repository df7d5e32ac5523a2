using System;
using System.Security.Principal;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
       	// Actually a UserName.
	public class Identity : MarshalByRefObject, System.Security.Principal.IIdentity, Novell.Talsario.Taldeto.Public.IIdentity {
		string username;           // plaintext
		string password;           // hex digits
		/// <summary>
		/// 0 for 'nobody', which approves only a request needing no bits.
		/// </summary>
		long privileges;  // long enumeration mask
		string locale;

		public Identity ()
		{
			// empty constructs the 'nobody' user
		}

		public static Identity SuperUser {
			get {
				Identity identity = new Identity ();
				identity.Name = "root";
				identity.Password = "";
				identity.Privs = "superuser";
				return identity;
			}
		}

		public string AuthenticationType {
			get { return "Basic"; }
		}
		
		public bool IsAuthenticated {
			// certainly true if we're calling this method
			get { return true; }
		}
		
		public string Name {
			get { return username; }
			set {
				if (! IsWellFormedUsername (value))
					throw new ArgumentException (GettextCatalog.GetString ("Invalid username"));
				username = value;
			}
		}

		public string Password {
			get { return password; }
			set { if (! IsWellFormedPassword (value))
					throw new ArgumentException (GettextCatalog.GetString ("Invalid password"));
				password = value; }
		}

		public string Privs {
			[Privilege ("view")]
			get { return PrivilegeManager.Instance.ToString (privileges); }
			set { privileges = PrivilegeManager.Instance.FromString (value); }
		}

		// Accessor methods below this point
		public string Locale {
			get { return locale; }
			set { locale = value; }
		}
		
		// Approve an action based on our privileges.  A bitflag operation
		// actually
		public bool ApproveAction (long required_priv)
		{
			// Every required bit must be held. With 0b0110, 0b0010 passes and 0b0011 fails. A
			// request of 0 always passes.
			if ((privileges & required_priv) == required_priv)
				return true;
			else {
				return false;
			}
		}

		// Check privilege given a string instead of a private long
		public bool ApproveAction (string required_priv)
		{
			return ApproveAction (PrivilegeManager.Instance.FromString (required_priv));
		}

		// Some bits on wellformedness - we're conservative here
		public static bool IsWellFormedUsername (string str) {
			if (str == null) {
				return false; // reject nulls
			}
			// Char.IsLetterOrDigit accepts non-ASCII letters too, e.g. 'é'.
			for (int i = 0; i < str.Length; i++) {
				if (! Char.IsLetterOrDigit (str [i]) && 
				    (str [i] != '_') && 
				    (str [i] != '-') && 
				    (str [i] != '.')) {
					return false;  /* reject illegal username chars */
				}
			}
			return true;
		}

		// Passwords are stored as hex strings,
		// so every character must be a hex digit
		public static bool IsWellFormedPassword (string str) {
			// Both cases pass, so "AB" and "ab" are both accepted but are different strings.
			if (str == null) {
				return true; // allow nulls
			}
			for (int i = 0; i < str.Length; i++) {
				if (! Uri.IsHexDigit (str [i]))
					return false;
			}
			return true;
		}
		

		// username:password:privs
		public override string ToString ()
		{
			// A valid username or password cannot contain ':', so those two fields split cleanly.
			return String.Format ("{0}:{1}:{2}", username, password, PrivilegeManager.Instance.ToString (privileges));
		}
	}
}
