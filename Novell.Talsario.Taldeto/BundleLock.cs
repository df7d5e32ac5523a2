/*
 * Bundle locks are patterns of name, version and catalog that stop matching bundles from being
 * changed. Name and catalog patterns take * and ? wildcards and become anchored, case-insensitive
 * regular expressions. A lock serializes itself by hand under a storage-version tag. Equality and
 * hashing use the three raw pattern values, so two locks built from the same patterns count as
 * duplicates.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto 
{
	[Serializable]
	public class BundleLock : ISerializable 
	{
		string name, catalogName;
		/// <summary>
		/// A negative version is the wildcard: IsLocked skips the version test and ToString prints
		/// "*" for it.
		/// </summary>
		int version;
		Regex nameRegex, catalogRegex;
		
		public BundleLock (string name, int version, string catalogName) 
		{
			this.name = name;
			this.version = version;
			this.catalogName = catalogName;
			// Both constructors have to build the matchers, because the Regex fields are not
			// serialized and would otherwise stay null.
			BuildMatchers ();
		}
		
		public BundleLock (SerializationInfo info, StreamingContext context) 
		{
			int storageVersion = info.GetInt32 ("storage-version");
			switch (storageVersion) {
		        case 1:
				name = info.GetString ("name");
				version = info.GetInt32 ("version");
				catalogName = info.GetString ("catalog");
				BuildMatchers ();
			    return;
			}
		    
		    // Only storage version 1 is readable; any other stored version throws with that
		    // version in the message.
		    throw new ZenException (GettextCatalog.GetString ("Unknown bundle lock storage version '{0}'."), storageVersion);
		}
		
		public string Name {
			get { return name; }
		}
		
		public int Version {
			get { return version; }
		}
		
		public string CatalogName {
			get { return catalogName; }
		}
		
		/// <summary>
		/// Every criterion that is set must hold. A null name pattern, or a bundle with a null
		/// name, passes the name test. The catalog test passes when any catalog's Name or
		/// DisplayName matches. Example: a lock of ("foo*", -1, null) locks "FooBar" at any
		/// version.
		/// </summary>
		public bool IsLocked (Bundle bundle) 
		{
			if (version >= 0 && version != bundle.Version)
				return false;
			if (nameRegex != null && bundle.Name != null && !nameRegex.IsMatch (bundle.Name))
				return false;
			if (catalogRegex != null) {
				foreach (Catalog c in bundle.Catalogs) {
					if (c.Name != null && catalogRegex.IsMatch (c.Name))
						return true;
					if (c.DisplayName != null && catalogRegex.IsMatch (c.DisplayName))
						return true;
				}
				return false;
			}
			
			return true;
		}
		
		public override string ToString () 
		{
			return String.Format (
				"{0}-{1} [{2}]",
				name != null ? name : "*",
				version >= 0 ? version.ToString () : "*",
				catalogName != null ? catalogName : "(Any catalog)");
		}
		
		public override bool Equals (object o) 
		{
			if (o == null || GetType () != o.GetType ())
				return false;
			BundleLock bl = (BundleLock) o;
			return name == bl.name && version == bl.version && catalogName == bl.catalogName;
		}
		
		public override int GetHashCode () 
		{
			int hash = version.GetHashCode ();
			if (name != null)
				hash ^= name.GetHashCode ();
			if (catalogName != null)
				hash ^= catalogName.GetHashCode ();
			return hash;
		}
		
		public void GetObjectData (SerializationInfo info, StreamingContext context) 
		{
			info.AddValue ("storage-version", 1);
			info.AddValue ("name", name);
			info.AddValue ("version", version);
			info.AddValue ("catalog", catalogName);
		}
		
		private void BuildMatchers () 
		{
			nameRegex = BuildRegex (name);
			catalogRegex = BuildRegex (catalogName);
		}

		private Regex BuildRegex (string str) 
		{
			Regex regex = null;
			if (str != null) {
				string rx = Regex.Escape (str);
				// Regex.Escape has already turned * into \* and ? into \?, so the escaped forms
				// are what get replaced. Example: "gnome-?" becomes "^gnome-.$".
				if (str.IndexOf ('*') >= 0)
					rx = rx.Replace ("\\*", ".*");
				// ? matches exactly one character.
				if (str.IndexOf ('?') >= 0)
					rx = rx.Replace ("\\?", ".");
				// The anchors make a pattern match the whole string, not just part of it.
				rx = "^" + rx + "$";
				regex = new Regex (rx, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			}
			
			return regex;
		}
	}
}
