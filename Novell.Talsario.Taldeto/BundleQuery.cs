/*
 * Query engine that adds a "Catalog" matcher on top of the standard type-based ones.
 */
using System;
namespace Novell.Talsario.Taldeto
{
	public class BundleQuery : QueryEngine
	{
		public BundleQuery (System.Type type) : base (type)
		{
			AddPropertyMatcher ("Catalog", typeof (CatalogMatcher));
		}
		
		/// <summary>
		/// The query value must be a Bundle. An object matches only when it is the same reference
		/// as one of that bundle's catalogs; the comparison kind is ignored.
		/// </summary>
		class CatalogMatcher : QueryPart
		{
			string name;
			Bundle value;
			
			public CatalogMatcher (Type targetType, string name, QueryType queryType, object value) : base (targetType, name, queryType, value)
			{
		      	this.name = name;
		      	this.value = (Bundle) value;
			}
		
		    public override bool IsMatch (object o)
		    {
		     	foreach (Catalog c in value.Catalogs) {
		     		if ((object) c == o)
		     			return true;
		     	}
				return false;
			}
		}
	}
}
