/*
 * Holds one command-line option's metadata. CommandLineParser.AutoRegister reads it from annotated
 * members into an AutoOption, which translates Description through Catalog.GetString.
 */
using System;
using Mono.Unix;

namespace Novell.Talsario.Utility {
	// Annotate a class that implements IOption with this
	// attribute to get auto-reflection
	[AttributeUsage (AttributeTargets.All)]
	public class OptionAttribute : System.Attribute {

		char short_name;
		string long_name;
		string description;
		Type valueType;

		public OptionAttribute (string description, char shortName, string longName)
		{
			this.description = description;
			this.short_name = shortName;
			this.long_name = longName;
		}

		/// <summary>
		/// The short name stays '\0', so the usage listing shows this option as long-only, indented
		/// to line up with options that have a short name.
		/// </summary>
		public OptionAttribute (string description, string longName)
		{
			this.description = description;
			this.long_name = longName;
		}

		public char ShortName {
			get {
				return short_name;
			}

			set {
				short_name = value;
			}
		}

		public string LongName {
			get {
				return long_name;
			}

			set {
				long_name = value;
			}
		}

		public string Description {
			get {
				return description;
			}

			set {
				description = value;
			}
		}

		/// <summary>
		/// Null unless set. AutoOption then uses the annotated field's or property's declared type
		/// when converting values.
		/// </summary>
		public Type ValueType {
			get {
				return valueType;
			}

			set {
				valueType = value;
			}
		}
	}
}
