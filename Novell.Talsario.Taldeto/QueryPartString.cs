using System;
using System.Text.RegularExpressions;

namespace Novell.Talsario.Taldeto {
	public class QueryPartString : QueryPart {
		protected string value;
		private Regex regex;
		private bool ignoreCase;

		public QueryPartString (Type targetType, string name, QueryType queryType, object value)
			: base (targetType, name, queryType, value)
		{
			this.value = (string) value;
			// Setting the property builds the regex once the value is in place.
			IgnoreCase = false;
		}

		public bool IgnoreCase {
			get { return ignoreCase; }
			set {
				ignoreCase = value;
				RebuildRegex ();
			}
		}

		// Find and compile a regex that we can use to compare
		// strings against 'value' (which may contain * wildcards).
		// If there are no wildcards, just leave 'regex' as null.
		private void RebuildRegex ()
		{
			if (value != null) {
				// Lowercasing the stored value here lets IndexOf compare it with a lowercased
				// haystack.
				if (ignoreCase)
					value = value.ToLower ();

				// The value is escaped, then * becomes .* and ? becomes .; for example "lib*"
				// becomes ^lib.*$ and matches the whole string only.
				if (value.IndexOf ('*') >= 0 || value.IndexOf ('?') >= 0) {
					string s = Regex.Escape (value);
					s = s.Replace ("\\*", ".*");
					s = s.Replace ("\\?", ".");
					s = "^" + s + "$";

					RegexOptions options = RegexOptions.Compiled;
					if (ignoreCase)
						options |= RegexOptions.IgnoreCase;

					// Turning IgnoreCase back off does not restore the original casing or clear an
					// existing regex.
					regex = new Regex (s, options);
				}
			}
		}

		// Determine if a given string contains or matches 'value'.
		// If 'value' contains any * characters, check for a wildcard
		// match.  Otherwise, just do a direct string comparison.
		override public bool IsMatch (object o)
		{
			string val = GetValue (o) as string;

			switch (queryType) {
				case QueryType.Equal:
					if (val == null)
						return false;
					if (regex == null)
						return String.Compare (val, value, ignoreCase) == 0;
					else
						return regex.IsMatch (val);
				
				case QueryType.NotEqual:
					// A null property value fails NotEqual as well as Equal.
					if (val == null)
						return false;
					if (regex == null)
						return String.Compare (val, value, ignoreCase) != 0;
					else
						return ! regex.IsMatch (val);
				
				case QueryType.Contains:
					// A null property value fails these as it fails Equal and NotEqual.
					return val != null && IndexOf (val);

				case QueryType.NotContains:
					return val != null && ! IndexOf (val);

				case QueryType.ContainsWord:
					// With IgnoreCase, value is lowercased already, so the property text is too.
					return val != null && IndexOfWord (ignoreCase ? val.ToLower () : val, value) != -1;

				case QueryType.NotContainsWord:
					return val != null && IndexOfWord (ignoreCase ? val.ToLower () : val, value) == -1;
			}

			throw new ArgumentException (
				"Invalid QueryType for comparing two strings");
		}

		// Return true if 'value' is a substring of 'needle'.
		private bool IndexOf (string needle)
		{
			if (ignoreCase)
				needle = needle.ToLower ();

			return needle.IndexOf (value) != -1;
		}

		// Case-sensitive, word-oriented string searching.
		private static int IndexOfWord (string haystack, string needle)
		{
			int index = 0;

			while (true) {
				index = haystack.IndexOf (needle, index);
				if (index == -1)
					return -1;

				// A hit counts as a word only when the characters on both sides are not letters or
				// digits; for example "lib" is not a word match inside "glibc" but is in "lib-x".
				if (index != 0 && Char.IsLetterOrDigit (haystack [index-1]))
					++index;
				else if ((index + needle.Length != haystack.Length) && Char.IsLetterOrDigit (haystack [index+needle.Length]))
					++index;
				else
					break;
			}

			return index;
		}
	}
}
