using System;

namespace Novell.Talsario.Utility
{
	// This attribute both tags an option and determines how will be it displayed.
	// If the specified tag is a member of a ICommand object then it will be parsed
	// when that command is selected. If it is a member of any other class it will
	// be parsed regardless of whether or not a command is selected.
	public class OptionAttribute : Attribute {

		/// <summary>
		/// A short name left at '\0' means the option has no short form.
		/// </summary>
		char shortName;
		string longName;
		string description;

		public OptionAttribute (string description, char shortName, string longName)
		{
			this.description = description;
			this.shortName = shortName;
			this.longName = longName;
		}

		/// <summary>
		/// This overload leaves shortName at '\0', so the option only has a long form.
		/// </summary>
		public OptionAttribute (string description, string longName)
		{
			this.description = description;
			this.longName = longName;
		}

		public char ShortName {
			get { return shortName; }
			set { shortName = value; }
		}

		public string LongName {
			get { return longName; }
			set { longName = value; }
		}
		
		public string Description {
			get { return description; }
			set { description = value; }
		}
	}
}
