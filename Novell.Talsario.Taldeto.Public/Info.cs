/*
 * Serializable types the daemon returns to its remoting clients, copied to the caller by value
 * rather than held by reference, so changes a client makes stay on its side. Most are field-only
 * structs. ServiceType and ModuleInfo are classes whose values are set in their constructors,
 * except IsUnique.
 */
using System;
using System.Collections;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// A kind of service the daemon can mount. Types are equal when their names are.
	/// </summary>
	[Serializable]
	public class ServiceType
	{
		string name;
		string displayName;
		string description;
		/// <summary>
		/// Not set by the constructor, so a new type is not unique until IsUnique is set.
		/// </summary>
		bool isUnique;

		public ServiceType (string name, string displayName, string description)
		{
			this.name = name;
			this.displayName = displayName;
			this.description = description;
		}

		public string Name {
			get { return name; }
		}

		public string DisplayName {
			get { return displayName; }
		}

		public string Description {
			get { return description; }
		}

		/// <summary>
		/// Only one service of a unique type can be mounted at a time.
		/// </summary>
		public bool IsUnique {
			get { return isUnique; }
			set { isUnique = value; }
		}

		public override bool Equals (object o)
		{
			ServiceType other = o as ServiceType;
			// Display name and description play no part: two types named "x" are equal even when
			// their texts differ.
			return other != null && other.name == name;
		}

		public override int GetHashCode ()
		{
			// A null name hashes to 0, which agrees with Equals, since two types with null names
			// compare equal.
			return name == null ? 0 : name.GetHashCode ();
		}

		public override string ToString ()
		{
			return name;
		}
	}

	[Serializable]
	public class ModuleInfo
	{
		string name;
		string author;
		string description;
		string license;

		public ModuleInfo (string name, string author, string description, string license)
		{
			this.name = name;
			this.author = author;
			this.description = description;
			this.license = license;
		}

		public string Name {
			get { return name; }
		}

		public string Author {
			get { return author; }
		}

		public string Description {
			get { return description; }
		}

		public string License {
			get { return license; }
		}
	}

	[Serializable]
	public struct PreferenceInfo
	{
		public string Name;
		public string Description;
		public string Category;
		public object Value;
	}

	[Serializable]
	public struct ScheduleInfo
	{
		public string Name;
		public DateTime Next;
		public DateTime Previous;
	}

	[Serializable]
	public struct DaemonInfo
	{
		public DateTime Started;
		public string Version;
		public ModuleInfo[] Modules;
		/// <summary>
		/// An IDictionary, so its keys and values must themselves be serializable for the struct to
		/// cross remoting.
		/// </summary>
		public IDictionary Properties;
		public OSTarget Target;
		public long RssSize;
		public bool IsNetworkConnected;
		public string MonoVersion;
	}

	[Serializable]
	public struct CatalogInfo
	{
		/// <summary>
		/// All fields at their defaults: null strings and Service, false flags.
		/// </summary>
		public static readonly CatalogInfo Empty = new CatalogInfo ();

		public string Id;
		public string Name;
		public string DisplayName;
		public IService Service;
		public bool IsExplorable;
		public bool IsMandatory;
		public bool IsSubscribed;
	}

	[Serializable]
	public struct BundleInfo
	{
		public static readonly BundleInfo Empty = new BundleInfo ();

		public string Id;
		public string Name;
		public string DisplayName;
		public string Type;
		public BundleStatus Status;
		public bool IsInstalled;
		public bool IsIdInstalled;
		public int Version;
		public bool IsPrepared;
		public string[] Licenses;
		public CatalogInfo[] Catalogs;
		public string Description;

		public override string ToString ()
		{
			// Prefers the display name unless it is null or empty; a bundle with DisplayName ""
			// and Name "base" prints as "base".
			return DisplayName != null && DisplayName != "" ? DisplayName : Name;
		}
	}

	/// <summary>
	/// What resolving a set of bundle installs and removals would install and remove.
	/// </summary>
	[Serializable]
	public struct ResolverInfo
	{
		public BundleInfo[] Installs;
		public BundleInfo[] Removals;
	}

	[Serializable]
	public struct BundleLockInfo
	{
		public static readonly BundleLockInfo Empty = new BundleLockInfo ();

		public string Name;
		public int Version;
		public string CatalogName;
	}

	[Serializable]
	public struct BundleLogInfo
	{
		public DateTime Time;
		public string User;
		public string Action;
		public string Name;
		public int Version;
	}
}
