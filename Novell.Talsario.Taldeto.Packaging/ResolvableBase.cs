/*
 * ResolvableBase holds the identity, metadata and dependency arrays shared by every resolvable,
 * and exposes them through virtual properties that subclasses can override, for example to load
 * data on demand. Ordering goes to Backend.Current.CompareVersion, and hashing uses only the
 * database id. ReadResolvableSqlFields fills these fields from one data-reader row in the fixed
 * column order of ResolvableSqlFields. It starts at a given offset, so subclasses can put their
 * own columns after these.
 */
using System;
using System.Collections;
using System.Data;

using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public abstract class ResolvableBase: IResolvable, IComparable
	{
		/// <summary>
		/// Internal so the package writer in this assembly can store the row id it gets back after
		/// inserting; until then it stays 0.
		/// </summary>
		internal long id;
		protected bool installed;
		protected string name;
		protected int epoch;
		protected string version;
		protected string release;
		protected Taldeto.Public.Arch arch;
		protected Catalog catalog;
		protected string summary;
		protected string description;
		protected int installedSize;
		protected bool local;
		protected ResolvableStatus status;
		protected string category;
		protected string license;

		/// <summary>
		/// Null means not loaded; these getters return null as is, while SqlPackage treats null as
		/// a signal to query the dependencies table.
		/// </summary>
		protected ResolvableDep [] requires;
		protected ResolvableDep [] provides;
		protected ResolvableDep [] conflicts;
		protected ResolvableDep [] obsoletes;

		// Array of fields returned by ReadResolvableSqlFields. Needed because methods
		// relying on the fields may also be used in subclasses with more fields.
		protected static string [] ResolvableSqlFields = new string [] {"id", "name", "version",
			"release", "epoch", "arch", "installed_size", "catalog", "installed", "local",
			"status", "category", "license"};

		public virtual long Id
		{
			get { return id; }
		}

		public virtual string Name
		{
			get { return name; }
		}

		public virtual int Epoch
		{
			get { return epoch; }
		}

		public virtual string Version
		{
			get { return version; }
		}
		
		public virtual string Release
		{
			get { return release; }
		}

		public virtual Taldeto.Public.Arch Arch
		{
			get { return arch; }
		}

		public virtual bool IsInstalled
		{
			get { return installed; }
			set { installed = value; }
		}

		public virtual ICollection Requires
		{
			get { return requires; }
		}

		public virtual ICollection Provides
		{
			get { return provides; }
		}

		public virtual ICollection Conflicts
		{
			get { return conflicts; }
		}

		public virtual ICollection Obsoletes
		{
			get { return obsoletes; }
		}

		public virtual Catalog Catalog
		{
			get { return catalog; }
			set { catalog = value; }
		}

		public virtual string Summary
		{
			get { return summary; }
		}

		public virtual string Description
		{
			get { return description; }
		}

		public virtual int InstalledSize
		{
			get { return installedSize; }
		}

		public virtual bool IsLocal
		{
			get { return local; }
		}

		public virtual ResolvableStatus Status
		{
			get { return status; }
		}

		public virtual string Category
		{
			get { return category; }
		}

		public virtual string License
		{
			get { return license; }
		}

		// Designed to mimmic ResolvableDep.VersionToString()
		public virtual string VersionToString ()
		{
			// A throwaway ResolvableDep with only epoch, version and release set makes the text
			// match dependency version strings exactly.
			ResolvableDep dep = new ResolvableDep ();
			dep.Epoch = epoch;
			dep.Version = version;
			dep.Release = release;
			return dep.VersionToString ();
		}

		public override int GetHashCode ()
		{
			// Only the id is hashed, so every object still holding the default id 0 lands in the
			// same hash bucket.
			return id.GetHashCode ();
		}

		public int CompareTo (object o)
		{
			// An argument that is not an IResolvable makes this cast throw InvalidCastException.
			return CompareTo ((IResolvable) o);
		}

		/// <summary>
		/// Compare this resolvable with another resolvable.
		/// </summary>
		/// <param name="other">The other resolvable to compare to.</param>
		/// <returns>Less than 0 if this resolvable is less than the other.<br></br>
		/// 0 if this resolvable is equal to the other.<br></br>
		/// Greater than 0 if this resolvable is greater than the other.</returns>
		public int CompareTo (IResolvable other)
		{
			// The result depends entirely on the active backend's version comparison, not on any
			// field compared here.
			return Backend.Current.CompareVersion (this, other);
		}

		protected static void ReadResolvableSqlFields (ResolvableBase resolvable, IDataReader reader, int offset)
		{
			// Column k of ResolvableSqlFields is read at offset + k, so with offset 0 the id comes
			// from column 0 and license from column 12; reordering either list without the other
			// shifts every value. The catalog is looked up by its string id, installed and local
			// are stored as integers where any nonzero value means true, and arch and status are
			// cast from their integer codes.
			resolvable.id = reader.GetInt64 (offset);
			resolvable.name = reader.GetString (offset + 1);
			resolvable.version = reader.GetString (offset + 2);
			resolvable.release = reader.GetString (offset + 3);
			resolvable.epoch = reader.GetInt32 (offset + 4);
			resolvable.arch = (Taldeto.Public.Arch) reader.GetInt32 (offset + 5);
			resolvable.installedSize = reader.GetInt32 (offset + 6);
			resolvable.catalog = BundleManager.LookupCatalogById (reader.GetString (offset + 7));
			resolvable.installed = Convert.ToBoolean (reader.GetInt32 (offset + 8));
			resolvable.local = Convert.ToBoolean (reader.GetInt32 (offset + 9));
			resolvable.status = (ResolvableStatus) reader.GetInt32 (offset + 10);
			resolvable.category = reader.GetString (offset + 11);
			resolvable.license = reader.GetString (offset + 12);
		}
	}
}
