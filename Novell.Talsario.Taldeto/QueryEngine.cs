/*
 * Filters a sequence of objects by reflection. A query is a flat list in groups of four items:
 * member name, comparison, value, and an and/or connector to the next group. Each group becomes a
 * QueryPart. The part type is chosen first by a per-member override and otherwise by the member's
 * declared type. QueryResult then pulls matches one at a time through GetNextQueryMatch.
 */
using System;
using System.Collections;
using System.Reflection;

namespace Novell.Talsario.Taldeto
{
	
	public class QueryEngine
	{
		/// <summary>
		/// Matchers registered by member name take precedence over matchers keyed by the member's
		/// Type.
		/// </summary>
		Hashtable		propertyMatchers;
		Hashtable		typeMatchers;
		Type			type;
		
		// Disallowed
		QueryEngine()
		{}
		
		public QueryEngine(Type t)
		{
			propertyMatchers = new Hashtable ();
			typeMatchers = new Hashtable ();
			type = t;
			
			// Only bool, int, string and DateTime members are supported by default. Any other
			// member type needs AddTypeMatcher or AddPropertyMatcher, or CreateQueryPart throws.
			AddTypeMatcher (typeof(bool), typeof (QueryPartBool));
			AddTypeMatcher (typeof(System.Int32), typeof (QueryPartInt));
			AddTypeMatcher (typeof(string), typeof (QueryPartString));
			AddTypeMatcher (typeof (System.DateTime), typeof (QueryPartDate));
		}
		
		public void AddTypeMatcher (Type t, Type partType)
		{
			typeMatchers[t] = partType;
		}
		
		public void AddPropertyMatcher (string prop, Type partType)
		{
			propertyMatchers [prop] = partType; 
		}
		
		public QueryPart CreateQueryPart (string name, QueryType queryType, object value)
		{
			Type partType = propertyMatchers[name] as Type;
			if (partType == null) {
				Type t = null;
				// A public property is looked up before a public field of the same name. The
				// member's declared type must match a registered key exactly.
				PropertyInfo pInfo = type.GetProperty (name);
				if (pInfo != null) {
					t = pInfo.PropertyType;
				} else {
					FieldInfo fInfo = type.GetField (name);
					if (fInfo != null) {
						t = fInfo.FieldType;
					}
				}
				
				if (t != null) {
					partType = typeMatchers[t] as Type;
				}
			}
			
			if (partType == null)
				throw new ApplicationException ("Invalid Field or Property: " + name);
				
			// The part type needs a constructor taking (target type, member name, comparison,
			// value), which is the signature QueryPart's constructor has.
			return (QueryPart)Activator.CreateInstance(partType, new object[] {type, name, queryType, value});
		}
		
		QueryPart[] ParseQuery (IList query)
		{
			ArrayList parts = new ArrayList ();
			
			// Groups are read four items at a time, and the last group may omit its connector.
			// Example: 7 items give two parts, because at i = 4 the check 7 > 7 fails. With 5
			// items, at i = 4 the check 7 > 5 throws.
			for (int i = 0, count = query.Count; i < count; i+= 4) {
				// We can't fit a complete query
				if (i + 3 > count)
					throw new Exception ("Invalid Query");
					
				QueryPart part = CreateQueryPart ((string) query[i], ParseQueryType (query[i+1]), query[i+2]);
				
				// A connector is read only when more items follow it, so a trailing "and" with
				// nothing after it is ignored. A connector that is neither and nor or leaves both
				// flags false.
				if (i + 4 < count) {
					QueryType t = ParseQueryType (query[i+3]);
					part.OrNext = t == QueryType.Or;
					part.AndNext = t == QueryType.And;
				}
				
				parts.Add (part);
			}
			
			return (QueryPart[]) parts.ToArray (typeof (QueryPart));
		}
		
		public QueryResult Query (IEnumerable data, IList query)
		{
			return new QueryResult (this, data.GetEnumerator (), ParseQuery (query));
		}
		
		public QueryResult Query (IEnumerable data, params object[] query)
		{
			return new QueryResult (this, data.GetEnumerator (), ParseQuery (query));
		}
	
		public bool GetNextQueryMatch (IEnumerator data, QueryResult info)
		{	
			// Parts are tested left to right. A failing part with AndNext rejects the object; any
			// other failing part moves on to the next part. A matching part with OrNext, or with
			// no connector, accepts the object; a matching part with AndNext goes on to the next
			// part. Example: Name = "a" and Version = 1 against Name "a", Version 2 gives a pass
			// then a fail, so the object is rejected.
			while (data.MoveNext ()) {
				object d = data.Current;
				
				foreach (QueryPart part in info.queryParts) {
					bool match = part.IsMatch (d);
					if (!match) {
						// So break out if we have an and next as all and clauses must be true
						if (part.AndNext)
							break;
					} else {
						// If there is something to OR, we are finished
						if (part.OrNext) {
							// The accepted object is left in the result, where QueryResult reads
							// it.
							info.match = d;
						    return true;
						}
						
						if (!part.OrNext && !part.AndNext) {
							info.match = d;
							return true;
						}
					}
				}
			}
			
			// A null match marks the end of the data.
			info.match = null;
			return false;
		}
		
		/// <summary>
		/// The comparison or connector may be given either as a QueryType value or as one of the
		/// strings below.
		/// </summary>
		static QueryType ParseQueryType (object q)
		{
			Type t = q.GetType ();
			if (t == typeof(QueryType))
				return (QueryType) q;
				
			return QueryTypeFromString (q as string);
		}
		
		static public QueryType QueryTypeFromString (string typeStr)
		{
			// A null operator string is rejected here and never reaches the switch.
			if (typeStr == null)
				throw new ArgumentException ("Invalid QueryType: " + typeStr);
			
			switch (string.IsInterned (typeStr)) {
			case "==":
			case "=":
			case "is":
			case "eq":
				return QueryType.Equal;
				
			case "!=":
			case "is not":
			case "ne":
				return QueryType.NotEqual;
				
			case "contains":
				return QueryType.Contains;
				
			case "contains_word":
				return QueryType.ContainsWord;
			
			case "!contains":
				return QueryType.NotContains;
				
			case "!contains_word":
				return QueryType.NotContainsWord;
				
			case ">":
			case "gt":
				return QueryType.GreaterThan;
			
			case "<":
			case "lt":
				return QueryType.LessThan;
			
			case ">=":
			case "gte":
				return QueryType.GreaterThanOrEqualTo;
				
			case "<=":
			case "lte":
				return QueryType.LessThanOrEqualTo;
			
			case "and":
				return QueryType.And;
				
			case "or":
				return QueryType.Or;
			}
			
			throw new ArgumentException ("Invalid QueryType: " + typeStr);
			
		}
	}
	
	/// <summary>
	/// Base class for one comparison in a query. It reads the tested member's value by reflection,
	/// and subclasses decide in IsMatch whether that value passes. ParseQuery sets OrNext and
	/// AndNext to link each part to the next.
	/// </summary>
	public abstract class QueryPart
	{
		protected QueryType queryType;
		
		private bool orNext;
		private bool andNext;
		
		protected PropertyInfo		propInfo;
		protected FieldInfo			fieldInfo;
		ValueGetter getter;
		
		// Disallowed
		private QueryPart ()
		{}

		
		protected QueryPart (Type targetType, string name, QueryType queryType, object value)
		{
			// The base class does not keep the value; each subclass stores what it needs itself.
			this.queryType = queryType;
			
			propInfo = targetType.GetProperty (name);
			fieldInfo = targetType.GetField (name);
			
			// When both a property and a field have the name, the property is the one read.
			if (propInfo != null) 
				getter = new ValueGetter (GetPropertyValue);
			else
				getter = new ValueGetter (GetFieldValue);
		}
		
		public bool OrNext {
			get { return orNext; }
			set { orNext = value; }
		}
		
		public bool AndNext {
			get { return andNext; }
			set { andNext = value; }
		}

		public abstract bool IsMatch (object o);
		
		object GetPropertyValue (object o)
		{
			return propInfo.GetValue (o, null);
		}
		
		object GetFieldValue (object o)
		{
			return fieldInfo.GetValue (o);
		}
		
		/// <summary>
		/// Virtual, so a subclass can compute the tested value in some other way than reading the
		/// member directly.
		/// </summary>
		public virtual object GetValue (object o)
		{
			return getter (o);
		}
		
		delegate object ValueGetter (object o);
	}
}
