/*
 * A hand-built IOption that keeps its value in a field and has a fixed description. Its long name
 * comes from the short name, and its value type stays null until assigned.
 */
using System;
using Mono.Unix;

namespace Novell.Talsario.Utility {

	public class TestOptionA : IOption {

		object val;

		char shortName;
		Type valType;
		bool hidden;

		public TestOptionA ()
		{
			hidden = false;
		}

		// Accessors

		public char ShortName {
			get {
				return shortName;
			}

			set {
				shortName = value;
			}
		}

		public string LongName {
			get {
				// A short name of 'x' gives "x-foo".
				return shortName + "-foo";
			}
		}

		public string Description {
			get {
				return "This is the description.";
			}
		}

		public object Value {
			get {
				return val;
			}

			set {
				val = value;
			}
		}

		public Type ValueType {
			get {
				return valType;
			}

			set {
				valType = value;
			}
		}

		public bool Hidden {
			get {
				return hidden;
			}

			set {
				hidden = value;
			}
		}
	}
}
