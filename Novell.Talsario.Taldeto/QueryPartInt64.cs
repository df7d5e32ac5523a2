/*
 * Compares an object's long property with a fixed 64-bit value under equality or ordering query
 * types. The fixed value may be given as a long or as a decimal string.
 */
using System;

namespace Novell.Talsario.Taldeto {
	public class QueryPartInt64 : QueryPart {
		protected long value;
		
		public QueryPartInt64 (Type targetType, string name, QueryType queryType, object value)
			: base (targetType, name, queryType, value)
		{
			// Only a boxed long passes this test, so a boxed int such as 5 is rejected; pass 5L or
			// "5" instead.
			if (value is long)
				this.value = (long) value;
			else if (value is string)
				this.value = Int64.Parse (value as string);
			else
				throw new ArgumentException (String.Format (
					"Invalid query value type: " +
					"Expecting Int64, got '{0}'.", value.GetType ()));
		}

		override public bool IsMatch (object o)
		{
			// GetValue must return a boxed long here; a property of another numeric type makes
			// this unboxing throw InvalidCastException.
			long val = (long) GetValue (o);

			switch (queryType) {
				case QueryType.Equal:		return val == value;
				case QueryType.NotEqual:	return val != value;
				case QueryType.GreaterThan:		return val > value;
				case QueryType.LessThan:		return val < value;
				case QueryType.GreaterThanOrEqualTo:	return val >= value;
				case QueryType.LessThanOrEqualTo:	return val <= value;
			}

			throw new ArgumentException (
				"Invalid QueryType for comparing two ints");
		}
	}
}
