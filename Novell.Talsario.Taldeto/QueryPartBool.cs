/*
 * Matches objects whose boolean property equals, or differs from, a value given either as a bool
 * or as a string converted by Util.ToBoolean.
 */
using System;

namespace Novell.Talsario.Taldeto {
	public class QueryPartBool : QueryPart {
		protected bool value;
		
		public QueryPartBool (Type targetType, string name, QueryType queryType, object value)
			: base (targetType, name, queryType, value)
		{
			if (value is bool)
				this.value = (bool) value;
			else if (value is string)
				this.value = Util.ToBoolean (value as string);
			else
				throw new ArgumentException (String.Format (
					"Invalid query value type: " +
					"Expecting boolean, got '{0}'.", value.GetType ()));
		}

		override public bool IsMatch (object o)
		{
			bool val = (bool) GetValue (o);

			// Only Equal and NotEqual apply to booleans; any ordering query type throws.
			if (queryType == QueryType.Equal)
				return val == value;
			else if (queryType == QueryType.NotEqual)
				return val != value;
			else
				throw new ArgumentException (
					"Invalid QueryType for comparing two bools");
		}
	}
}
