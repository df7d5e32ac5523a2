/*
 * Serializable data types carry packages, patches, dependencies, locks, checkpoints and log
 * entries across the packaging interfaces. ResolvableInfo holds the fields shared by every
 * resolvable kind, and PackageInfo and PatchInfo add their own fields. ResolverInfo reports a
 * resolver run either as a list of resolved items or as failure text. PackageInfo defines identity
 * by Name, Version and Arch, so callers can use it in hashed collections whatever its Id.
 */
using System;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging.Public
{
    [Serializable]
    public struct ResolverInfo
    {
        /// <summary>
        /// Depends only on Items being non-null. An empty array still counts as success, and
        /// FailureInfo is never looked at. A default ResolverInfo has null Items and so reads as a
        /// failure.
        /// </summary>
        public bool IsSuccess
        {
            get { return Items != null; }
        }

        public ResolvedItemInfo[] Items;
        public string FailureInfo;
    }

    [Serializable]
    public class ResolvableInfo
    {
        public ResolvableInfo () {}

        public ResolvableType Type;
        public long Id;
        public string Name;
        public string Version;
        public string Arch;
        public bool IsInstalled;
        public bool IsNameInstalled;
        public string CatalogId;
        public string CatalogName;
        public string CatalogDisplayName;
        public string Summary;
        public string Description;
        public ResolvableStatus Status;
        public string Category;
        public string License;

        /// <summary>
        /// With Name "foo", Version "1.2" and CatalogName "main" this gives "foo 1.2 (main)".
        /// Without a catalog it gives "foo 1.2". A null Name or Version formats as an empty string.
        /// </summary>
        public override string ToString ()
        {
            if (CatalogName != null)
                return String.Format ("{0} {1} ({2})", Name, Version, CatalogName);

            return String.Format ("{0} {1}", Name, Version);
        }
    }

    [Serializable]
    public class PatchInfo : ResolvableInfo
    {
        public PatchInfo () {}

        public string PatchId;
        public DateTime CreationTime;
        public bool RebootRequired;
        public bool RestartRequired;
        public bool IsInteractive;
    }

    [Serializable]
    public class PackageInfo : ResolvableInfo
    {
        public PackageInfo () {}

        public BundleInfo[] Bundles;
        public long InstalledSize;

        public string Filename;
        public int FileSize;

        /// <summary>
        /// Gives the same text as the base override, including the catalog suffix rule.
        /// </summary>
        public override string ToString ()
        {
            if (CatalogName != null)
                return String.Format ("{0} {1} ({2})", Name, Version, CatalogName);

            return String.Format ("{0} {1}", Name, Version);

        }

        /// <summary>
        /// Hashes on Name, Version and Arch, as Equals compares them, so two equal packages with
        /// different Ids land in the same hash bucket.
        /// </summary>
        public override int GetHashCode ()
        {
            // String.Format turns a null Arch into an empty string, so a null Arch and an empty
            // Arch hash alike even though Equals tells them apart. That is allowed, since only
            // equal objects must share a hash.
            return (String.Format ("{0}-{1}-{2}", Name, Version, Arch).GetHashCode ());
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality on Name, Version and Arch only; Id, catalog
        /// and size fields are ignored. Two null Names count as equal. A plain ResolvableInfo or
        /// PatchInfo argument fails the cast and returns false.
        /// </summary>
        public override bool Equals (object o)
        {
	        PackageInfo other = o as PackageInfo;

            if (other == null)
                return false;

            if (this.Name == other.Name &&
                this.Version == other.Version &&
                this.Arch == other.Arch)
                return true;


            return false;
        }
    }


    [Serializable]
    public struct DepInfo
    {
        public string Name;
        public string Version;
        public string Relation;

        public ResolvableType Target;

	    /// <summary>
	    /// A public static field holding an all-default DepInfo: null strings and Target Package,
	    /// the zero value of ResolvableType.
	    /// </summary>
	    static public DepInfo Empty = new DepInfo ();
    }

    [Serializable]
    public struct ResolvableDepsInfo
    {
	    /// <summary>
	    /// Every dependency array in this default value is null, not empty, so readers must check
	    /// each one for null.
	    /// </summary>
	    static public ResolvableDepsInfo Empty = new ResolvableDepsInfo ();

        public DepInfo[] Provides;
        public DepInfo[] Requires;
        public DepInfo[] Conflicts;
        public DepInfo[] Obsoletes;
    }

    [Serializable]
    public struct PackageAndDepInfo
    {
        public PackageInfo Package;
        public DepInfo Dep;
    }

    [Serializable]
    public struct CheckPoint
    {
        public CheckPoint (string name, DateTime date)
        {
            Name = name;
            Date = date;
        }

        public string Name;
        public DateTime Date;

	    /// <summary>
	    /// Has a null Name and a Date of DateTime.MinValue, the default for the struct.
	    /// </summary>
	    static public CheckPoint Empty = new CheckPoint ();
    }

    [Serializable]
    public struct PackageLogInfo
    {
        public DateTime Time;
        public string Action;
        public string Name;
        public string InitialVersion;
        public string FinalVersion;
    }

    [Serializable]
    public struct ResolvableLockInfo
    {
        public int Id;

        public DepInfo Dep;

        public string Glob;

        public string CatalogName;

        /// <summary>
        /// Stored as text; the flag says whether the lock covers levels at or above this importance
        /// rather than only this one.
        /// </summary>
        public string Importance;
        public bool ImportanceGreaterOrEqual;
    }
}
