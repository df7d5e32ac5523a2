/*
 * Builds daemon settings on one shared config file. GetValue reads the stored text and converts it
 * to the declared type, falling back to the default when the text is missing or cannot be parsed.
 * SetValue parses and type-checks the value, writes and syncs the file, then raises Changed. Every
 * access to the shared engine is serialized by locking it.
 */
using System;
using System.Globalization;
using System.IO;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// A named setting of the daemon. Subclasses set the fields in their constructor; the value
	/// is kept in the preferences file under the preference's section, and the default applies
	/// while the file has none.
	/// </summary>
	[Serializable]
	public abstract class Preference {
		public static readonly string ConfigFile = "/etc/taldeto/taldeto.conf";

		/// <summary>
		/// Created once for the type, so every preference reads and writes through the same engine.
		/// </summary>
		static ConfigEngine config = new ConfigEngine (ConfigFile);

		protected string name;
		protected string section;
		protected string description;
		protected string category;
		protected Type type;
		protected object default_value;
		/// <summary>
		/// Privilege names exposed by GetPrivilege and SetPrivilege; subclasses may assign others.
		/// </summary>
		protected string getPrivilege = "view";
		protected string setPrivilege = "superuser";

		public event EventHandler Changed;

		protected Preference ()
		{
		}

		protected Preference (string name, string section, string description, string category, Type type, object default_value)
		{
			this.name = name;
			this.section = section;
			// Description and category are translated once, at construction.
			this.description = GettextCatalog.GetString (description);
			this.category = GettextCatalog.GetString (category);
			this.type = type;
			this.default_value = default_value;
		}

		public string Name {
			get { return name; }
		}

		public Type ValueType {
			get { return type; }
		}

		public string GetPrivilege {
			get { return getPrivilege; }
		}

		public string SetPrivilege {
			get { return setPrivilege; }
		}

		public bool IsVisible {
			get { return true; }
		}

		public virtual object GetValue ()
		{
			string stored;
			lock (config) {
				stored = config.GetString (section, name);
			}

			if (stored == null)
				return default_value;

			// Stored text that no longer parses, such as 'abc' for an int preference, yields the
			// default instead of an error.
			try {
				return Convert (stored);
			} catch (ZenException) {
				return default_value;
			}
		}

		/// <summary>
		/// Takes a value of the preference's type, or its text form; anything else is refused.
		/// </summary>
		public void SetValue (object value)
		{
			// A string is parsed first, so '5505' sets an int preference. Any other value must
			// already be exactly the declared type, so 5505L, or an int given to a string
			// preference, is refused, and so is null.
			object v = value is string ? Convert ((string) value) : value;
			if (v == null || v.GetType () != type)
				throw new ZenException (GettextCatalog.GetString ("Invalid value '{0}' for preference '{1}'"), value, name);

			lock (config) {
				Directory.CreateDirectory (Path.GetDirectoryName (ConfigFile));
				// Invariant culture keeps numbers in the same form whatever the locale.
				config.SetString (section, name, String.Format (CultureInfo.InvariantCulture, "{0}", v));
				config.Sync ();
			}

			// Changed is raised outside the lock, after the file has been synced.
			if (Changed != null)
				Changed (this, EventArgs.Empty);
		}

		object Convert (string value)
		{
			try {
				// Only bool and int are converted. Any other declared type gets the raw string
				// back, which SetValue accepts only when the type is string.
				if (type == typeof (bool))
					return Util.ToBoolean (value);
				if (type == typeof (int))
					return Int32.Parse (value, CultureInfo.InvariantCulture);
				return value;
			} catch (FormatException) {
			} catch (OverflowException) {
			}

			// Parse and overflow failures both end here, so callers only need to handle
			// ZenException.
			throw new ZenException (GettextCatalog.GetString ("Invalid value '{0}' for preference '{1}'"), value, name);
		}

		public PreferenceInfo ToPreferenceInfo ()
		{
			PreferenceInfo info;
			info.Name = name;
			info.Description = description;
			info.Category = category;
			info.Value = GetValue ();
			return info;
		}
	}
}
