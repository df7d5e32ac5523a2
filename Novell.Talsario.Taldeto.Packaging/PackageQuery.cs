//
// PackageQuery.cs: Package query helper
//

using System;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging {
    public class PackageQuery : ResolvableQuery {
	/// <summary>
	/// Matches Text case-insensitively against name, description and summary, joined with no
	/// separator.
	/// </summary>
	class TextMatcher : QueryPartString {
		public TextMatcher (Type targetType, string name, QueryType queryType, object value) : base(targetType, name, queryType, value)
		{
			IgnoreCase = true;
		}

		public override object GetValue (object o)
		{
			Package pkg = (Package) o;
			return pkg.Name + pkg.Description + pkg.Summary;
		}
	}

	public PackageQuery () : this (typeof (Package))
	{
	}

	public PackageQuery (Type type) : base (type)
	{
		// Registered after the base constructor's own Text matcher.
		AddPropertyMatcher("Text", typeof(TextMatcher));
	}

    }
}
