using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

using Novell.Talsario.Utility;
using log4net;

namespace Novell.Talsario.Taldeto {

	/// <summary>
	/// An INI-style file, read lazily and read again when the file on disk is newer. Section and
	/// key names are compared without regard to case.
	/// </summary>
	public class ConfigEngine {
		private static readonly ILog log = LogManager.GetLogger (typeof (ConfigEngine));

		private string filename;
		private Hashtable content; // hashtable of hashtables
		private DateTime mtime;
		private bool dirty;

		public ConfigEngine (string filename)
		{
			this.filename = filename;
		}

		/// <summary>
		/// The keys of the live table, not a copy.
		/// </summary>
		public ICollection Sections {
			get { MaybeParse ();
			      return content.Keys; }
		}

		private static Hashtable CreateHashtable ()
		{
			return new Hashtable (CaseInsensitiveHashCodeProvider.Default,
					      CaseInsensitiveComparer.Default);
		}

		public ICollection GetKeys (string section)
		{
			MaybeParse ();
			// A missing section gives null, not an empty collection.
			if (content [section] == null)
                                return null;
			return ((Hashtable) content [section]).Keys;
		}

		// Basic type-specific getters.

		// The most basic of the getters.  Get a value, or null if
		// it doesn't exist.
		public string GetString (string section, string key)
		{
			MaybeParse ();
			if (content [section] == null)
				return null;
			return (string) ((Hashtable) content [section]) [key];
		}

		/// <summary>
		/// The catch also covers file errors raised while parsing. A missing key falls back to
		/// default_value.
		/// </summary>
		public string GetString (string section, string key, string default_value)
		{
			// verbose, but clean
			string result = null;
			try {
				result = GetString (section, key);
			} catch (Exception e) {
				log.Info (String.Format ("Can't get {0}/{1}: {2}",
							 section, key,
							 e.Message));
			} 
			if (result != null)
				return result;
			return default_value;
		}

		// The _get_ versions are so that we can tell if we actually
		// got a valid value or not.  The value passed back in got_value
		// is only valid if we return true

		private int GetInt (string section, string key, out bool got_value)
		{
			string value = GetString (section, key);
			if (value == null) {
				got_value = false;
				return 0;
			}
			got_value = true;
			return Convert.ToInt32 (value);
		}

		/// <summary>
		/// A missing key returns 0, the same as a stored 0. A non-numeric value throws.
		/// </summary>
		public int GetInt (string section, string key)
		{
			bool got_value;
			return GetInt (section, key, out got_value);
		}

		// This variety swallows exceptions and returns default_value. Logs them.
		public int GetInt (string section, string key, int default_value)
		{
			bool got_value = false;
			int result = 0;

			try {
				result = GetInt (section, key, out got_value);
			} catch (Exception e) {
				log.Info (String.Format ("Can't get {0}/{1}: {2}",
							 section, key,
							 e.Message));
			}

			if (got_value)
				return result;
			return default_value;
		}

		private bool GetBool (string section, string key, out bool got_value)
		{
			string value = GetString (section, key);
			if (value == null) {
				got_value = false;
				return false;
			}
			got_value = true;
			return Util.ToBoolean (value);
		}

		public bool GetBool (string section, string key)
		{
			bool got_value;
			return GetBool (section, key, out got_value);
		}

		public bool GetBool (string section, string key, bool default_value)
		{
			bool got_value = false;
			bool result = false;
			
			try {
				result = GetBool (section, key, out got_value);
			} catch (Exception e) {
				log.Info (String.Format ("Can't get {0}/{1}: {2}",
							 section, key,
							 e.Message));
			}

			if (got_value)
				return result;
			return default_value;
		}

		// Duration is the length of the span.  Unlike DateTime, we can
		// store this just as well as another string, there's no location
		// factor.

		private TimeSpan GetTimeSpan (string section, string key, out bool got_value)
		{
			string value = GetString (section, key);
			if (value == null) {
				got_value = false;
				return new TimeSpan ();
			}
			got_value = true;
			// Reads the form SetTimeSpan writes, e.g. "01:30:00" gives 90 minutes.
			return TimeSpan.Parse (value);
		}

		public TimeSpan GetTimeSpan (string section, string key)
		{
			bool got_value;
			return GetTimeSpan (section, key, out got_value);
		}

		public TimeSpan GetTimeSpan (string section, string key, TimeSpan default_value)
		{
			bool got_value = false;
			TimeSpan result = new TimeSpan ();

			try {
				result = GetTimeSpan (section, key, out got_value);
			} catch (Exception e) {
				log.Info (String.Format ("Can't get {0}/{1}: {2}",
							 section, key,
							 e.Message));
			}
			
			if (got_value)
				return result;
			return default_value;
		}
		
		// Setters - a missing section is created automatically.
		public void SetString (string section, string key, string value)
		{
			MaybeParse ();
			
			if (content [section] == null)
				content [section] = CreateHashtable ();
			
			// Marks the table changed so that Sync writes the file.
			dirty = true;
			((Hashtable) content [section]) [key] = value;

		}

		public void SetInt (string section, string key, int value)
		{
			MaybeParse ();

			if (content [section] == null)
				content [section] = CreateHashtable ();

			dirty = true;
			((Hashtable) content [section]) [key] = (value.ToString());
		}


		public void SetBool (string section, string key, bool value)
		{
			MaybeParse ();

			if (content [section] == null)
				content [section] = CreateHashtable ();

			dirty = true;
			((Hashtable) content [section]) [key] = (value.ToString());
		}

		public void SetTimeSpan (string section, string key, TimeSpan value)
		{
			MaybeParse ();

			if (content [section] == null)
				content [section] = CreateHashtable ();

			dirty = true;
			((Hashtable) content [section]) [key] = value.ToString ();
		}

		// Just return silently if the section isn't present.
		public void DeleteKey (string section, string key)
		{
			MaybeParse ();
			if (content [section] == null)
				return;

			dirty = true;
			((Hashtable) content [section]).Remove (key);
		}

		// Empty the database.
		public void Reset ()
		{
			// MinValue makes any existing file count as newer, so the next read parses it again.
			content = CreateHashtable ();
			mtime = DateTime.MinValue;
		}

		// Write the changes to the file, if there are any.
		public void Sync ()
		{
			// Values that were only read are never written back.
			if (!dirty) {
				return;
			}
			
			Save ();
		}

		// Return the section name from a '[Section]' line,
		// or null if its invalid
		string ParseSection (string line)
		{
			// The name runs from after '[' to the first ']'. "[net]x" gives "net" and the trailing
			// text is dropped.
			int idx = line.IndexOf (']');
			if (idx == -1) {
				Console.WriteLine (GettextCatalog.GetString ("Invalid section line: {0}"), line);
				return null;
			}

			return line.Substring (1, idx - 1);
		}

		// Parse a key/value pair, unescaping newlines and
		// carriage returns.  key and value will be null if the
		// line is invalid
		void ParseLine (string line, out string key, out string value)
		{
			// Split at the first '=' only, so "url=a=b" gives key "url" and value "a=b". Spaces
			// around the key are kept.
			int idx = line.IndexOf ('=');
			if (idx == -1) {
				Console.WriteLine (GettextCatalog.GetString ("Invalid key/value line: {0}"), line);
				key = null;
				value = null;
				return;
			}

			key = line.Substring (0, idx);
			// Example: the stored text x\\ny reads back as x, a backslash, n, y. It is not a
			// newline.
			value = line.Substring (idx + 1);

			// One pass, so an escaped backslash is not read as the start of another escape.
			value = Regex.Replace (value, @"\\([nr\\])", m => m.Groups [1].Value == "n" ? "\n" : m.Groups [1].Value == "r" ? "\r" : "\\");
		}

		/// <summary>
		/// Keys before any section, or after an invalid section line, are dropped. A repeated key
		/// keeps its last value. Entries are added to whatever content already holds.
		/// </summary>
		void Parse ()
		{
			StreamReader reader = new StreamReader (filename);

			string line;
			string section = null;
			while ((line = reader.ReadLine ()) != null) {
				// line[0] is read only after the empty check. Only lines starting with '#' are
				// comments.
				if (line == "" || line [0] == '#') {
					continue;
				} else if (line [0] == '[') {
					section = ParseSection (line);
				} else {
					string key, value;
					ParseLine (line, out key, out value);
					if (section == null) {
						Console.WriteLine (GettextCatalog.GetString ("Key '{0}' and value '{1}' are not in a section"),
								   key, value);
					} else if (key != null) {
						if (content [section] == null) {
							content [section] = CreateHashtable ();
						}
						((Hashtable) content [section]) [key] = value;
					}
				}
			}
			reader.Close ();
		}

		// Maybe parse the file - if it is newer
		void MaybeParse ()
		{
			// With no file yet, content set in memory is kept and not reset.
			if (!File.Exists (filename)) {
				// Values set before the file is first saved are kept.
				if (content == null)
					Reset ();
				return;
			}
			
			// Reparsing drops unsaved changes. The write time is taken before reading, so a write
			// during Parse still looks newer next time.
			if (content == null || mtime < File.GetLastWriteTime (filename)) {
				Reset ();
				mtime = File.GetLastWriteTime (filename);
				Parse ();
			}
		}
		
		// Write the whole content to the file.
		void Save ()
		{
			// Overwrites the file. Comments and the original order are not kept; sections come out
			// in table order.
			StreamWriter writer = new StreamWriter (filename);

			foreach (string section in content.Keys) {
				writer.WriteLine ("[{0}]", section);
				Hashtable hashtable = (Hashtable) content [section];
				foreach (string key in hashtable.Keys) {
					string value = (string) hashtable [key];

					// apply the escaping; backslashes first, so the escapes added next are not doubled
					value = value.Replace ("\\", "\\\\");
					value = value.Replace ("\n", "\\n");
					value = value.Replace ("\r", "\\r");

					writer.WriteLine ("{0}={1}", key, value);
				}
				// A blank line separates sections.
				writer.WriteLine ();
			}

			writer.Flush ();
			writer.Close ();

			// Records our own write, so the next read does not parse what was just saved.
			mtime = File.GetLastWriteTime (filename);
		}

		// Its useful for debugging to have a way to dump the configuration.
		public override string ToString ()
		{
			StringBuilder result = new StringBuilder ();
			
			// Goes through Sections so the file is parsed first.
			foreach (string section in this.Sections) {
				result.AppendFormat ("Section: {0}\n", section);

				Hashtable hashtable = (Hashtable) content [section];

				foreach (string key in hashtable.Keys) {
					string value = (string) hashtable [key];

					result.AppendFormat ("   key: {0}   value: {1}\n",
							     key, value);
				}
			}

			return result.ToString ();
		}
	}
}
