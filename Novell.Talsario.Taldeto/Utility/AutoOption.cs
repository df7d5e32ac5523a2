/*
 * Adapts an OptionAttribute and the field or property it decorates into an IOption, reading and
 * writing that member by reflection on a stored instance. The description is translated once, at
 * construction. Any member that is not a field is treated as a property, and with a null instance
 * reflection addresses static members.
 */
using System;
using System.Reflection;
using Mono.Unix;

namespace Novell.Talsario.Utility
{
	public class AutoOption : IOption {

		private char shortName;
		private string longName;
		private string description;
		private object instance;
		private MemberInfo member;
	
		public AutoOption (OptionAttribute attr, MemberInfo member, object instance)
		{
			this.member = member;
			this.instance = instance;
			shortName = attr.ShortName;
			longName = attr.LongName;
			description = Mono.Unix.Catalog.GetString (attr.Description);
		}

		public char ShortName {
			get { return shortName; }
		}

		public string LongName {
			get { return longName; }
		}
	
		public string Description {
			get { return description; }
		}

		public object Value {
			get {
				if (member.MemberType == MemberTypes.Field) {
					return ((FieldInfo)member).GetValue (instance);
				} else {
					return ((PropertyInfo)member).GetValue (instance, null);
				}
			}

			set {
				// Setting through reflection does no conversion, so the caller must pass a value
				// already of ValueType, as CommandLineParser does with Convert.ChangeType.
				if (member.MemberType == MemberTypes.Field) {
					((FieldInfo)member).SetValue (instance, value);
				} else {
					((PropertyInfo)member).SetValue (instance, value, null);
				}
			}
		}

		public Type ValueType {
			get {
				if (member.MemberType == MemberTypes.Field) {
					return ((FieldInfo)member).FieldType;
				} else {
					return ((PropertyInfo)member).PropertyType;
				}
			}
		}
	}
}
