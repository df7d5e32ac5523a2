/*
 * A plain holder for a lock rule: an id, a dependency, a catalog, a glob and an importance with a
 * flag. It contains no logic; unset fields keep their defaults of null, 0 and false.
 */
namespace Novell.Talsario.Taldeto.Packaging
{
	public class ResolvableLock
	{
		int id;
		ResolvableDep dep;
		string catalog;
		string glob;
		PackageImportance importance;
		bool importanceGteq;

		public ResolvableLock ()
		{
		}
		
		/// <summary>
		/// Sets only Dependency; every other field keeps its default.
		/// </summary>
		public ResolvableLock (ResolvableDep dep)
			: this ()
		{
			Dependency = dep;
		}
		
		public int Id {
			get { return id; }
			set { id = value; }
		}
		
		public ResolvableDep Dependency {
			get { return dep; }
			set { dep = value; }
		}

		public string Catalog {
			get { return catalog; }
			set { catalog = value; }
		}
		
		public string Glob {
			get { return glob; }
			set { glob = value; }
		}
		
		public PackageImportance Importance {
			get { return importance; }
			set { importance = value; }
		}

		public bool ImportanceGreaterOrEqual {
			get { return importanceGteq; }
			set { importanceGteq = value; }
		}

	}
}
