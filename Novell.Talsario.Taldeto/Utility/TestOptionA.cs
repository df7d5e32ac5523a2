/*
 * Hand-written IOption that stores its short name, value and value type in settable fields and
 * derives the long name from the short one, so ShortName 'x' gives "x-foo".
 */
using System;

// Sample command line option class

namespace Novell.Talsario.Utility
{
	public class TestOptionA : IOption
	{
		private object val;
		private char shortName;
		private Type valType;

		public TestOptionA ()
		{
		}
		
		public char ShortName {
			get { return shortName; }
			set { shortName = value; }
		}

		public string LongName {
			get { return shortName + "-foo"; }
		}
		
		public string Description {
			get { return "This is the description."; }
		}
		
		public object Value {
			get { return val; }
			set { val = value; }
		}
		
		public Type ValueType {
			get { return valType; }
			set { valType = value; }
		}
	}
}
