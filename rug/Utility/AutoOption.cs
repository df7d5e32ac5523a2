using System;
using System.Reflection;
using Mono.Unix;

namespace Novell.Talsario.Utility {
	
	// This class implements an option for the command
	// line parser using reflection to access the field
	// or property that the option is annotated with.
	public class AutoOption : IOption {

		char shortName;
		string longName;
		string description;
		object instance;
		MemberInfo member;
		bool hidden;
		Type type;

		/// <summary>
		/// The description goes through the translation catalog here, once, at registration.
		/// </summary>
		public AutoOption (OptionAttribute attr,
				   MemberInfo member,
				   bool hidden,
				   object instance)
		{
			this.member = member;
			this.instance = instance;
			this.shortName = attr.ShortName;
			this.longName = attr.LongName;
			this.description = Catalog.GetString (attr.Description);
			this.hidden = hidden;
		}

		public char ShortName {
			get {
				return shortName;
			}
		}

		public string LongName {
			get {
				return longName;
			}
		}

		public string Description {
			get {
				return description;
			}
		}

		/// <summary>
		/// Read and written by reflection on the bound instance; a property needs a getter and a
		/// setter.
		/// </summary>
		public object Value {
			get {
				if (member.MemberType == MemberTypes.Field) {
					return ((FieldInfo) member).GetValue (instance);
				} else {
					return ((PropertyInfo) member).GetValue (instance, null);
				}
			}

			set {
				if (member.MemberType == MemberTypes.Field) {
					((FieldInfo) member).SetValue (instance, value);
				} else {
					((PropertyInfo) member).SetValue (instance, value, null);
				}
			}
		}

		/// <summary>
		/// An explicit type wins over the member type; list members need it set to the element type
		/// for parsing.
		/// </summary>
		public Type ValueType {
			get {
				if (type != null) {
					return type;
				}
				if (member.MemberType == MemberTypes.Field) {
					return ((FieldInfo) member).FieldType;
				} else {
					return ((PropertyInfo) member).PropertyType;
				}
			}

			set {
				type = value;
			}
		}

		// Determine whether to hide this field in generic help output.
		public bool Hidden {
			get {
				return hidden;
			}
		}
	}
}
