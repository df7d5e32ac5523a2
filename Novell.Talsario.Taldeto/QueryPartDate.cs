/*
 * Compares an object's DateTime property with a fixed DateTime under any of the six equality and
 * ordering query types, with the property on the left.
 */
using System;

namespace Novell.Talsario.Taldeto {
	public class QueryPartDate: QueryPart {
		protected DateTime value;
		
		public QueryPartDate (Type targetType, string name, QueryType queryType, object value)
			: base (targetType, name, queryType, value)
		{
			// Only a boxed DateTime is accepted here. Unlike the integer parts there is no string
			// parsing, and other types fail with InvalidCastException.
			this.value = (DateTime) value;
		}

		override public bool IsMatch (object o)
		{
			DateTime val = (DateTime) GetValue (o);

			switch (queryType) {
				case QueryType.Equal:		return val == value;
				case QueryType.NotEqual:	return val != value;
				case QueryType.GreaterThan:		return val > value;
				case QueryType.LessThan:		return val < value;
				case QueryType.GreaterThanOrEqualTo:	return val >= value;
				case QueryType.LessThanOrEqualTo:	return val <= value;
			}

			throw new ArgumentException (
				"Invalid QueryType for comparing two DateTimes");
		}
	}
}
