/*
 * Two preference commands in the same category, each getting an IPreferenceManager through
 * Activate. One prints preferences as a table; the other assigns one value and reports the value
 * before and after.
 */
using System;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	class PrefListCmd : Command {

		///////////////////////////////////////////////////////////////
		// 'Get-Prefs' command

		[Option ("Do not show descriptions of the preferences", 'd', "no-descriptions")]
		public bool no_desc;  // column descriptions

		public PrefListCmd ()
		{
		}

		// Command interface

		public override string Name {
			get {
				return "get-prefs";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "get", "prefs" };
			}
		}
		
		public override string Description {
			get {
				return GetString ("List the system preferences that may be set");
			}
		}

		public override string Category {
			get {
				return GetString ("Preference management");
			}
		}

		public override void Execute ()
		{
			IPreferenceManager pmgr = (IPreferenceManager) Activate ("IPreferenceManager", typeof (IPreferenceManager));
			Formatter f;

			// If names were specified, don't print descriptions
			if (no_desc == true || RemainingArguments.Length > 0) {
				// Descriptions are dropped whenever names are given, because named preferences are
				// read only through GetValue. The table then has two columns, matching the
				// two-cell rows added below.
				f = new Formatter (new string [] { GetString ("Name"), GetString ("Value") });
			} else {
				f = new Formatter (new string [] { GetString ("Name"), GetString ("Value"), GetString ("Description") });
			}

			f.SortColumn = 0;

			// Named preferences are looked up one by one. Otherwise List supplies every
			// preference, with its description when wanted.
			if (RemainingArguments.Length > 0) {
				foreach (string pref in RemainingArguments) {
					f.AddRow (new object [] { pref, pmgr.GetValue (pref) });
				}
			} else {
				PreferenceInfo [] prefs = pmgr.List ();

				foreach (PreferenceInfo pi in prefs) {
					if (no_desc == true) {
						f.AddRow (new object [] { pi.Name, pi.Value });
					} else {
						f.AddRow (new object [] { pi.Name, pi.Value, pi.Description });
					}
				}
			}

			Console.WriteLine (f.ToString ());
		}
	}

	class PrefSetCmd : Command {

		// Command interface

		public override string Name {
			get {
				return "set-prefs";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "set" };
			}
		}
		
		public override string Arguments {
			get {
				return "<name> <value>";
			}
		}
		
		public override string Description {
			get {
				return GetString ("Set a preference variable");
			}
		}

		public override string Category {
			get {
				return GetString ("Preference management");
			}
		}

		public override void Execute ()
		{
			// With no preference name, the command's usage is printed before exiting with status
			// 1.
			if (RemainingArguments.Length < 1) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			string pref = RemainingArguments [0];
			// A missing value becomes the empty string, so 'set-prefs foo' passes "" to SetValue.
			string val = RemainingArguments.Length < 2 ? "" : RemainingArguments [1];
	
			IPreferenceManager pmgr = (IPreferenceManager) Activate ("IPreferenceManager", typeof (IPreferenceManager));

			// The old value is read before SetValue and the new one after it, so the message shows
			// what the manager holds rather than echoing the argument.
			string old = pmgr.GetValue (pref).ToString ();
			pmgr.SetValue (pref, val);
			string new_pref = pmgr.GetValue (pref).ToString ();

			Console.WriteLine (String.Format (GetString ("Preference '{0}' changed from '{1}' to '{2}'"), pref, old, new_pref));
		}
	}
}
