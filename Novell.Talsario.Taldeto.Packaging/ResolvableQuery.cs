//
// ResolvableQuery.cs: Resolvable query helper
//

using System;
using System.Collections;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging {
    public class ResolvableQuery : QueryEngine {

	/// <summary>
	/// Wraps a ResolvableDep as a ResolvableBaseDB so that Backend.Current.CompareVersion can
	/// compare dependency versions. Every member reads through dep, so dep must be set before use.
	/// </summary>
	class Dep : ResolvableBaseDB {
		ResolvableDep dep;

		public Dep ()
		{
		    dep = null;
		}

		public Dep (ResolvableDep dep)
		{
		    this.dep = dep;
		}

		public ResolvableDep ResolvableDep {
		    get {
			return dep;
		    }
		    set {
			dep = value;
		    }
		}

		public ResolvableOperation Operation {
		    get {
			return dep.Operation;
		    }
		}

		public override String Name {
		    get {
			return dep.Name;
		    }
		}

		public override int Epoch {
		    get {
			return dep.Epoch;
		    }
		}

		public override String Version {
		    get {
			return dep.Version;
		    }
		}

		public override String Release {
		    get {
			return dep.Release;
		    }
		}

		public override Novell.Talsario.Taldeto.Public.Arch Arch {
		    get {
			return dep.Arch;
		    }
		}
	}

	class TextMatcher : QueryPartString {
		public TextMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
			IgnoreCase = true;
		}

		public override object GetValue (object o)
		{
			IResolvable res = (IResolvable)o;
			return res.Name + res.Summary;
		}
	}

	class CatalogMatcher : QueryPartString {
		public CatalogMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		}

		public override object GetValue (object o)
		{
			IResolvable res = (IResolvable)o;
			if (res.Catalog != null)
			    return res.Catalog.Name;
			return null;
		}
	}

	class CatalogIdMatcher : QueryPartString {
		public CatalogIdMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		}

		public override object GetValue (object o)
		{
			IResolvable res = (IResolvable)o;
			if (res.Catalog != null)
			    return res.Catalog.Id;
			return null;
		}
	}

    	class ResolvableDepMatcher : QueryPart {
		string name;
		Dep value;
                Dep current;

		/// <summary>
		/// The query value must be a ResolvableDep. current is one reusable wrapper that is pointed
		/// at each dependency in turn before comparing.
		/// </summary>
		public ResolvableDepMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		    this.name = name;
		    this.value = new Dep ((ResolvableDep)value);
		    current = new Dep ();
		}

		public override bool IsMatch (object o)
		{
		    IResolvable res = (IResolvable)o;

		    IEnumerable enumerable;
		    // The property name selects which dependency list to scan; any other name never
		    // matches.
		    switch (name) {
		    case "Provides":
			enumerable = res.Provides;
			break;			
		    case "Requires":
			enumerable = res.Requires;
			break;			
		    case "Conflicts":
			enumerable = res.Conflicts;
			break;
		    default:
			return false;
		    }

		    bool result = false;
		    // Matches if any entry with the same name (compared case-sensitively) satisfies the
		    // operation. A success is returned at the start of the next pass, or by the final
		    // return when it was the last entry. For example, a query of Requires libfoo >= 2.0
		    // against a resolvable requiring libfoo 2.1 gives comp > 0, so it matches.
		    foreach (ResolvableDep dep in enumerable) {
			if (result)
			    return true;

			if (value.Name != dep.Name)
			    continue;

			// Any matches on the name alone, without comparing versions.
			if (value.Operation == ResolvableOperation.Any)
			    return true;

			current.ResolvableDep = dep;
			int comp = Backend.Current.CompareVersion (current, value);
			switch (value.Operation) {
			case ResolvableOperation.Equals:
			    result = comp == 0;
			    break;
			case ResolvableOperation.NotEquals:
			    result = comp != 0;
			    break;
			case ResolvableOperation.GreaterThan:
			    result = comp > 0;
			    break;
			case ResolvableOperation.GreaterThanEquals:
			    result = comp >= 0;
			    break;
			case ResolvableOperation.LessThan:
			    result = comp < 0;
			    break;
			case ResolvableOperation.LessThanEquals:
			    result = comp <= 0;
			    break;
			}
		    }
		    return result;
		}
	}

	class ResolvableIdMatcher : QueryPartInt64 {
		public ResolvableIdMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		}

		public override object GetValue (object o)
		{
		    IResolvable res = (IResolvable)o;
		    return res.Id;
		}
	}

	class ResolvableNameMatcher : QueryPartString {
		public ResolvableNameMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
			IgnoreCase = true;
		}

		public override object GetValue (object o)
		{
		    IResolvable res = (IResolvable)o;
		    return res.Name;
		}
	}


	public class ResolvableIsInstalledMatcher : QueryPart {
		protected bool value;

		public ResolvableIsInstalledMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		    // Accepts a bool, or a string converted with Util.ToBoolean; any other type fails at
		    // construction.
		    if (value is bool)
			this.value = (bool)value;
		    else if (value is string)
			this.value = Util.ToBoolean ((string)value);
		    else
			throw new ArgumentException(string.Format("Invalid query value type: Expecting boolean, got '{0}'.", value.GetType()));
		}

		public override bool IsMatch (object o)
		{
		    IResolvable res = o as IResolvable;
		    if (o == null)
			return false;

		    // Asking for installed (Equal true or NotEqual false) also requires the resolvable to
		    // belong to BundleManager.SystemCatalog, while asking for not installed checks only
		    // the flag. Any other query type throws on the first match attempt.
		    if (queryType == QueryType.Equal) {
			if (value) {
			    return res.IsInstalled == value && res.Catalog == BundleManager.SystemCatalog;
			}
			return res.IsInstalled == value;
		    } else if (queryType == QueryType.NotEqual) {
			if (! value) {
			    return res.IsInstalled != value && res.Catalog == BundleManager.SystemCatalog;
			}
			return res.IsInstalled != value;
		    } 

		    throw new ArgumentException("Invalid QueryType for comparing two bools");
		}
	}

	class ResolvableIsSubscribedMatcher : QueryPartBool {

		public ResolvableIsSubscribedMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		}

	    	public override object GetValue (object o)
		{
		    IResolvable res = (IResolvable)o;
		    // Resolvables with no catalog count as unsubscribed.
		    if (res.Catalog == null)
			return false;

		    return res.Catalog.IsSubscribed;
		}
	}

	class ResolvableArchMatcher : QueryPart {
		Arch value;
	
		public ResolvableArchMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		    this.value = (Arch) value;
		}

		public override bool IsMatch (object o)
		{
		    // NotEqual negates the comparison; every other query type is treated as equality.
		    if (queryType == QueryType.NotEqual)
			return value != (Arch) GetValue (o);
		    return value == (Arch) GetValue (o);
		}

	    	public override object GetValue (object o)
		{
		    return (o as IResolvable).Arch;
		}
	}

	class ResolvableUserStringMatcher : QueryPartString {
		public ResolvableUserStringMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
		}

		/// <summary>
		/// First tries the base string match on the name, then makes exact, case-sensitive
		/// comparisons against composed forms. For example, with name foo, version 1.2, release 3,
		/// epoch 0 and arch string A, it accepts foo.A, foo-1.2-3.A, foo-1.2, foo-1.2-3,
		/// 0:foo-1.2-3.A and foo-0:1.2-3.A.
		/// </summary>
		public override bool IsMatch (object o)
		{
		    IResolvable res = (IResolvable)o;

                    if (base.IsMatch(res.Name))
                            return true;

                    string resArchString = ArchUtility.ToString (res.Arch);
                    if (this.value == String.Format ("{0}.{1}", res.Name, resArchString))
						return true;

                    if (this.value == String.Format ("{0}-{1}-{2}.{3}", res.Name, res.Version, res.Release, resArchString))
						return true;
		    
					if (this.value == String.Format ("{0}-{1}", res.Name, res.Version))
                            return true;

                    if (this.value == String.Format ("{0}-{1}-{2}", res.Name, res.Version, res.Release))
                            return true;

					if (this.value == String.Format ("{0}:{1}-{2}-{3}.{4}", res.Epoch, res.Name, res.Version, res.Release, resArchString))
						return true;
                   
					if (this.value == String.Format("{0}-{1}:{2}-{3}.{4}", res.Name, res.Epoch, res.Version, res.Release, resArchString))
						return true;
		    return false;
		}

		public override object GetValue (object o)
		{
		    return o;
		}
	}

	/// <summary>
	/// Maps each queryable property name to the matcher class built for it; the three dependency
	/// properties share one matcher that switches on the name.
	/// </summary>
	public ResolvableQuery (Type type) : base(type)
	{
		AddPropertyMatcher ("Conflicts", typeof (ResolvableDepMatcher));
		AddPropertyMatcher ("Provides",  typeof (ResolvableDepMatcher));
		AddPropertyMatcher ("Requires",  typeof (ResolvableDepMatcher));
		AddPropertyMatcher ("Catalog",  typeof (CatalogMatcher));
		AddPropertyMatcher ("CatalogId",  typeof (CatalogIdMatcher));
		AddPropertyMatcher("Text",  typeof (TextMatcher));
		AddPropertyMatcher ("Id", typeof (ResolvableIdMatcher));
		AddPropertyMatcher ("Name", typeof (ResolvableNameMatcher));
		AddPropertyMatcher ("IsInstalled", typeof(ResolvableIsInstalledMatcher));
		AddPropertyMatcher ("IsSubscribed", typeof(ResolvableIsSubscribedMatcher));
		AddPropertyMatcher ("Arch", typeof(ResolvableArchMatcher));
		AddPropertyMatcher ("UserString", typeof (ResolvableUserStringMatcher));
	}

	#region Helpers

        /// <summary>
        /// Walks the flat query list as property, operator and value triples separated by
        /// connectors. Landing on a connector ("and", "or" or a QueryType value) steps back two, so
        /// the loop's +3 advances by one. For example, with
        /// ["IsInstalled","is",true,"and","Arch","is",x], index 0 is checked, index 3 is "and", so
        /// index 4 is checked next and Arch returns true.
        /// </summary>
        static public bool QuerySpecifiedArch (IList query)
        {
                for (int i = 0; i < query.Count; i += 3) {
                        string s = query [i] as string;
                        if (s == null) {
                                if (query [i] is QueryType)
                                        i -= 2;
                        } else if (s == "and" || s == "or")
                                i -= 2;
                        else if (s == "Arch") {
                                return true;
                        } else if (s == "UserString") {
				// For UserString, the text after the last period counts as an arch when
				// ArchUtility recognises it, so "foo.A" with a known A specifies an arch while
				// "foo" does not.
				if (query.Count < i+2) continue;
				string uString = query[i+2] as string;
				if (uString == null) continue;
				int lastPeriodIndex = uString.LastIndexOf('.');
				if (lastPeriodIndex == -1) continue;
				Arch arch = ArchUtility.FromString(uString.Substring(lastPeriodIndex + 1));
				if (arch != ArchUtility.Unknown) return true;
                        }
                }
                return false;
        }

	#endregion //Helpers
    }
}
