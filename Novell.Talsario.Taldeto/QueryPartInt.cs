/*
 * Compares an object's int property with a fixed int under equality or ordering query types. The
 * fixed value may be given as an int or as a decimal string.
 */
using System;

namespace Novell.Talsario.Taldeto {
	public class QueryPartInt : QueryPart {
		protected int value;
		
		public QueryPartInt (Type targetType, string name, QueryType queryType, object value)
			: base (targetType, name, queryType, value)
		{
			if (value is int)
				this.value = (int) value;
			else if (value is string)
				this.value = Int32.Parse (value as string);
			else
				throw new ArgumentException (String.Format (
					"Invalid query value type: " +
					"Expecting int, got '{0}'.", value.GetType ()));
		}

		override public bool IsMatch (object o)
		{
			int val = (int) GetValue (o);

			switch (queryType) {
				case QueryType.Equal:		return val == value;
				case QueryType.NotEqual:	return val != value;
				// The property value is the left operand: with a value of 10, GreaterThan matches
				// a property of 11 but not one of 10.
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
