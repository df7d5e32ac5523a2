/*
 * Gives each named privilege its own bit in a 64-bit mask and converts between comma-separated
 * name lists and those masks. A single lazily created instance owns a static name-to-bit table,
 * which the constructor fills with eight built-in privileges. Register adds more, FromString and
 * ToString translate between names and masks, and the name "superuser" stands for a mask with
 * every bit set.
 */
using System;
using System.Collections;
using System.Security.Principal;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	[Serializable]
	public class PrivilegeManager {

		private const long su_priv = unchecked((long)0xffffffffffffffff);

		private static Hashtable priv_hash;
		private static PrivilegeManager global;
		
		public const string DefaultRequiredPrivilege = "superuser";
		public const string DefaultPrivilege = "view";

		/// <summary>
		/// Holds the next bit to hand out. Starting at 1 leaves bit 0 unused, so "view" gets 2,
		/// "install" 4 and "refresh", the eighth, 256.
		/// </summary>
		static int priv_shift = 1;

		public static PrivilegeManager Instance {
			get {
				if (global == null)
					global = new PrivilegeManager ();

				return global;
			}
		}

		protected PrivilegeManager ()
		{
			priv_hash = new Hashtable ();

			string[] defaults = { DefaultPrivilege, "install", "remove", "upgrade", "trusted", "subscribe", "lock", "refresh" };
			
			foreach (string p in defaults)
				Register (p);
		}

		public long Register (string priv_name)
		{
			if (priv_name == null)
				throw new ArgumentNullException ();

			// A comma separates names in FromString and ToString, so a name holding one could not
			// round-trip.
			if (priv_name.IndexOf (",") > 0 || priv_name.IndexOf (":") > 0)
				throw new ArgumentException (
						GettextCatalog.GetString (
							"Invalid privilege"));

			priv_name = priv_name.ToLower (); // privileges are stored in lowercase

			if (priv_hash.ContainsKey (priv_name))
				throw new ArgumentException (
						GettextCatalog.GetString (
							"Invalid privilege"));
			
			long priv = 1L << priv_shift++;
			
			priv_hash [priv_name] = priv;
			
			return priv;
		}

		public long FromString (string priv_name)
		{
			long level = 0;

			if (priv_name == null)
				throw new ArgumentNullException ();

			priv_name = priv_name.ToLower ();

			// For example, "View, Install" becomes 2 | 4 = 6, and "view, superuser" becomes all
			// bits at once. Unknown names are printed and skipped.
			foreach (string p in priv_name.Split (',')) {
				string v = p.Trim ();
				if (v == DefaultRequiredPrivilege) {
					level = su_priv;
					break;
				} else if (priv_hash.ContainsKey (v)) {
					level |= (long) priv_hash [v];
				} else {
					Console.WriteLine (GettextCatalog.GetString (
						"Ignoring unknown privilege '{0}'"), v);
				}
			}

			return level;
		}
		
		public string ToString (long priv)
		{
			if (priv == 0)
				return "";
			else if (priv == su_priv)
				return DefaultRequiredPrivilege;
			
			string st = "";
			
			// Bits that no registered name owns are dropped without notice. Names come out in
			// Hashtable order, so a mask of 6 may read "install, view" or "view, install".
			foreach (string k in priv_hash.Keys) {
				if ((priv & (long)priv_hash [k]) > 0) {
					priv &= ~((long)priv_hash [k]);
					
					if (st.Length == 0)
						st = k;
					else
						st += String.Format (", {0}", k);
				}
			}

			return st;
		}


		/// <summary>
		/// "superuser" is not stored in the table, so it never appears in this list.
		/// </summary>
		public string[] List ()
		{
			string[] names = new String[priv_hash.Count];
			int i = 0;
			
			foreach (string s in priv_hash.Keys) {
				names[i] = s;
				i++;
			}

			return names;
		}
	}

}
