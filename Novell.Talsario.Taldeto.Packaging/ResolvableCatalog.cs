using System;
using System.Collections;
using System.Runtime.Serialization;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	/// <summary>
	/// A catalog of packages. Packages are only ever added; Added is raised with the packages
	/// added, and Removed by subclasses that drop packages from their view.
	/// </summary>
	[Serializable]
	public class ResolvableCatalog : Catalog, ICollection
	{
		static PackageQuery engine = new PackageQuery ();

		protected ArrayList list;

		private string url;
		private WebCache cache;

		public ResolvableCatalog ()
		{
			list = new ArrayList ();
		}

		public ResolvableCatalog (Package[] packages)
		{
			list = new ArrayList (packages);
		}

		protected ResolvableCatalog (SerializationInfo info, StreamingContext context) : base (info, context)
		{
			list = (ArrayList) info.GetValue ("packages", typeof (ArrayList));
		}

		public override void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData (info, context);
			info.AddValue ("packages", list);
		}

		public event PackageCollectionHandler Added;
		public event PackageCollectionHandler Removed;

		/// <summary>
		/// Where the packages of this catalog are downloaded from.
		/// </summary>
		public string Url {
			get { return url; }
			set { url = value; }
		}

		public WebCache Cache {
			get { return cache; }
			set { cache = value; }
		}

		public int Count {
			get { return list.Count; }
		}

		public bool IsSynchronized {
			get { return false; }
		}

		public object SyncRoot {
			get { return this; }
		}

		public void CopyTo (Array array, int index)
		{
			lock (list)
				list.CopyTo (array, index);
		}

		/// <summary>
		/// Walks a copy, so packages may be added while a caller enumerates.
		/// </summary>
		public virtual IEnumerator GetEnumerator ()
		{
			lock (list)
				return list.ToArray ().GetEnumerator ();
		}

		public virtual IEnumerable Query (IList query)
		{
			return engine.Query (this, query);
		}

		public virtual IEnumerable Query (params object[] query)
		{
			return engine.Query (this, query);
		}

		public void AddPackages (ICollection pkgs)
		{
			lock (list)
				list.AddRange (pkgs);
			if (Added != null)
				Added (this, pkgs);
		}

		public void AddPackage (Package p)
		{
			AddPackages (new Package [] { p });
		}

		protected void EmitAdded (Package p)
		{
			if (Added != null)
				Added (this, new Package [] { p });
		}

		protected void EmitRemoved (Package p)
		{
			if (Removed != null)
				Removed (this, new Package [] { p });
		}

		/// <summary>
		/// Compares by name, epoch, version, release and arch, so a package from another catalog
		/// is found when the same build is in this one.
		/// </summary>
		public bool Contains (Package p)
		{
			foreach (Package pkg in this)
				if (pkg.Equals (p))
					return true;
			return false;
		}

		public bool ContainsName (string name)
		{
			return LookupPackagesByName (name).Length > 0;
		}

		public Package[] LookupPackagesByName (string name)
		{
			ArrayList found = new ArrayList ();
			foreach (Package pkg in this)
				if (pkg.Name == name)
					found.Add (pkg);
			return (Package[]) found.ToArray (typeof (Package));
		}

		public Package[] ToArray ()
		{
			lock (list)
				return (Package[]) list.ToArray (typeof (Package));
		}

		public IResolvable[] ToResolvables ()
		{
			lock (list)
				return (IResolvable[]) list.ToArray (typeof (IResolvable));
		}
	}
}
