using System;
using System.Collections;
using System.Reflection;
using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Utility {
	/// <summary>
	/// Static registry and parser for global options and commands; every member is static, so
	/// registrations last for the process and Parse exits the process on help or bad input.
	/// </summary>
	public class CommandLineParser {

		// Constants

		static readonly string ShortOptionPrefix = "-";
		static readonly string LongOptionPrefix = "--";

		// Instance Variables

		static string app;

		// List of ICommandLineOption's.  We use an ArrayList because
		// we need to sort this data structure before we print it.
		static ArrayList options = new ArrayList ();

		// List of CommandInfo's.
		static ArrayList commands = new ArrayList ();

		/// <summary>
		/// Pairs a command with the options that apply only after that command's name on the
		/// command line.
		/// </summary>
		class CommandInfo {
			public ICommand    Command;
			public IOption [] Options;

			public CommandInfo (ICommand command, IOption [] options)
			{
				Command = command;
				Options = options;
			}
		}

		// Accessors

		public static IOption [] Options {
			get {
				return (IOption []) options.ToArray (typeof (IOption));
			}
		}

		/// <summary>
		/// Each type is handed to AutoRegister(Type); a type with no Option members and no command
		/// adds nothing.
		/// </summary>
		public static void AutoRegister (Assembly assembly)
		{
			// Go over the entire assembly to look for opts and commands
			// using reflection.
			foreach (Type t in assembly.GetTypes ()) {
				AutoRegister (t);
			}
		}

		/// <summary>
		/// Non-hidden concrete ICommand types are instantiated so their Option members bind to that
		/// instance; hidden or abstract commands are skipped entirely. Option members on any other
		/// type bind to a null instance and become general options, so they must be static.
		/// </summary>
		public static void AutoRegister (Type type)
		{
			ICommand command = null;
			
			ArrayList opts = new ArrayList ();

			// Check if the type has been flagged 'hidden'
			bool isHidden = Attribute.GetCustomAttribute (type, typeof(HiddenAttribute), false) != null;

			// If this type implements ICommand, we check
			// to see if this type has options contained in it.
			if (! isHidden
			    && ! type.IsAbstract
			    && typeof(ICommand).IsAssignableFrom (type)) {
				// Needs a public parameterless constructor, or this throws.
				command = (ICommand) Activator.CreateInstance (type);
			} else if (typeof(ICommand).IsAssignableFrom (type)) {
				return;
			}

			// Check if any field or property is flagged as an option
			MemberInfo[] mems = type.GetMembers ();
			foreach (MemberInfo mem in mems) {
				OptionAttribute attr = (OptionAttribute)
					Attribute.GetCustomAttribute (mem, typeof(OptionAttribute));
				HiddenAttribute hidden = (HiddenAttribute)
					Attribute.GetCustomAttribute (mem, typeof(HiddenAttribute));

				// Field or property is flagged - look into it
				if (attr != null) {
					// Hidden options still parse; they are only left out of help.
					AutoOption auto = new AutoOption (attr, mem, hidden != null, command);
					// A null ValueType from the attribute makes AutoOption fall back to the
					// member's declared type.
					auto.ValueType = attr.ValueType;

					opts.Add (auto);
				}
			}

			// Register the options contained within the command.
			if (command != null) {
				// Command options are kept apart from general options and are only searched once
				// that command is seen.
				Register (command, (IOption []) opts.ToArray(typeof(IOption)));
			} else {
				options.AddRange (opts);
			}
		}

		/// <summary>
		/// GetCallingAssembly is the assembly of the caller, so this must be called from the
		/// assembly holding the commands.
		/// </summary>
		public static void AutoRegister ()
		{
			AutoRegister (Assembly.GetCallingAssembly ());
		}

		public static void Register (IOption option)
		{
			options.Add (option);
		}

		public static void Register (ICommand cmd, IOption [] options)
		{
			commands.Add (new CommandInfo (cmd, options));
		}

		// Helper methods

		static string RenderOptionArgs (IOption opt)
		{
			// A ShortName of '\0' means no short form; the four-space pad keeps long names lined
			// up with "-x, " entries.
			if (opt.ShortName != '\0') {
				return String.Format ("{0}{1}, {2}{3}",
						      ShortOptionPrefix, opt.ShortName,
						      LongOptionPrefix, opt.LongName);
			} else {
				return String.Format ("    {0}{1}",
						      LongOptionPrefix, opt.LongName);
			}
		}

		/// <summary>
		/// Two passes: the first finds the widest visible option so that descriptions start in one
		/// column five spaces beyond it. An empty collection prints nothing.
		/// </summary>
		public static void PrintOptions (ICollection opts)
		{
			// Compute the longest line
			int longest = 0;
			foreach (IOption opt in opts) {
				// Skip all 'hidden' options
				if (opt.Hidden == true) {
					continue;
				}
				int len = RenderOptionArgs (opt).Length;
				if (len > longest) {
					longest = len;
				}
			}

			// Format each option
			foreach (IOption opt in opts) {
				// Skip all 'hidden' options
				if (opt.Hidden == true) {
					continue;
				}
				string arg = RenderOptionArgs (opt);
				Console.WriteLine (arg.PadRight (longest + 5) + opt.Description);
			}
		}

		static string RenderCommandArgs (ICommand cmd)
		{
			if (cmd.Aliases.Length > 0) {
				return String.Format ("{0} ({1})", cmd.Name, String.Join (" ", cmd.Aliases));
			} else {
				return cmd.Name;
			}
		}

		/// <summary>
		/// Sorting by category then name keeps each category contiguous, so a heading is printed
		/// only when the category changes.
		/// </summary>
		public static void PrintUsage ()
		{
			if (commands.Count > 0) {
				Console.WriteLine ("Usage: {0} <options> <command> <command-options> ...", app);
			} else {
				Console.WriteLine ("Usage: {0} <options>", app);
			}
			Console.WriteLine ("");

			// Builtin / 'General' options
			if (commands.Count > 0) {
				Console.WriteLine ("General Options:");
			}

			PrintOptions (options);

			// Commands
			commands.Sort (new CommandComparer ());
			string last = null;

			// Calculate longest command line
			int longest = 0;
			foreach (CommandInfo info in commands) {
				int len = RenderCommandArgs (info.Command).Length;
				if (len > longest) {
					longest = len;
				}
			}

			// Format each command
			foreach (CommandInfo info in commands) {
				if (last != info.Command.Category) {
					last = info.Command.Category;
					Console.WriteLine ("");
					Console.WriteLine (last + ":");
				}

				string name = RenderCommandArgs (info.Command);

				Console.WriteLine ("  " + name.PadRight (longest + 5) + info.Command.Description);
			}
		}

		static void PrintUsage (CommandInfo info)
		{
			if (info.Options.Length > 0) {
				Console.WriteLine ("Usage: {0} <options> {1} <options> {2}", app, info.Command.Name, info.Command.Arguments);
			} else {
				Console.WriteLine ("Usage: {0} <options> {1} {2}", app, info.Command.Name, info.Command.Arguments);
			}
			Console.WriteLine ("");
			Console.WriteLine ("'{0}' - {1}", info.Command.Name, info.Command.Description);

			// Command specific options:
			Console.WriteLine ("");
			if (info.Options.Length > 0) {
				PrintOptions (info.Options);
				Console.WriteLine ("");
			}
			Console.WriteLine ("General Options:");
			Console.WriteLine ("");

			PrintOptions (options);
		}

		/// <summary>
		/// Prints nothing if cmd was never registered.
		/// </summary>
		public static void PrintUsage (ICommand cmd)
		{
			foreach (CommandInfo info in commands) {
				if (info.Command == cmd) {
					PrintUsage (info);
					return;
				}
			}
		}

		// State to track in the parse state machine
		enum ParseState {
			None,
			CommandOption,
			OptionValue
		}

		public static void Parse (string app, string [] arguments)
		{
			Parse (app, arguments, false);
		}

		/// <summary>
		/// A stack saves the state to return to once an option's value is read, so a value for a
		/// general option and one for a command option each resume in the right state.
		/// </summary>
		public static void Parse (string app, string [] arguments, bool commandRequired)
		{
			// Save the app name for the usage functions
			CommandLineParser.app = app;

			// This is a simple state machine used for parsing arguments.
			ParseState state = ParseState.None;

			// to keep state for option until next option/command is determined
			IOption option = null;

			// to keep state for command until next command is determined
			CommandInfo command = null;

			// argument list for command
			ArrayList cmd_args = new ArrayList ();

			Stack stack = new Stack();

			foreach (string arg in arguments) {
				// Transition to...
				//
				// Another command
				// An option and the option expects args
				// An option and it doesn't take args
				switch (state) {
				// Before any command, arguments are general options or a command name; anything
				// else exits with status 1.
				case ParseState.None:
					// Check if it is generic help
					if (arg == "help"
					    || arg == LongOptionPrefix + "help"
					    || arg == ShortOptionPrefix + "h") {

						PrintUsage ();
						Environment.Exit (0);
					}

					// See if we have a general option
					option = ParseOption (command, arg);
					if (option != null) {
						// An option given with = or a bool flag takes no more; otherwise the next
						// argument is its value, even when the option holds one already.
						if (option.ValueType != typeof (bool) && arg.IndexOf ('=') < 0) {
							// Option requires an argument
							stack.Push(state);
							state = ParseState.OptionValue;
						} else {
							// Option found
							continue;
						}
					} else {
						// Otherwise it should be a command
						command = ParseCommand (arg);
						if (command != null) {
							state = ParseState.CommandOption;
						} else {
							Console.WriteLine (Catalog.GetString ("ERROR: Argument '{0}' is invalid"), arg);
							Environment.Exit (1);
						}
					}

					break;
				// After the command name, unknown arguments become command arguments, including
				// ones starting with "-".
				case ParseState.CommandOption:
					// Check for a command specific 'help'
					if (arg == LongOptionPrefix + "help") {

						PrintUsage (command);
						Environment.Exit (0);
					}

					// See if we have an option
					option = ParseOption (command, arg);
					if (option != null) {
						// Check if the option expects some args
						if ((option.ValueType != typeof (bool) && arg.IndexOf ('=') < 0) || ( option.Value != null && option.Value.GetType().GetInterface("IList") != null )) {
							// Option expects args
							stack.Push(state);
							state = ParseState.OptionValue;
						} else {
							// Option found
							continue;
						}
					} else {
						// All other args get put in cmd args.  They
						// are checked by the individual command later.
						cmd_args.Add (arg);
					}
					break;
				case ParseState.OptionValue:
					try {
						// The argument is converted to ValueType; for list options ValueType must
						// be the element type, which is why the attribute can override it.
						if (option.Value != null && option.Value.GetType().GetInterface("IList") != null ) {
							(option.Value as IList).Add(Convert.ChangeType(arg, option.ValueType));
						} else {
							option.Value = Convert.ChangeType (arg, option.ValueType);
						}
					} catch (FormatException) {
						Console.WriteLine ("ERROR: Argument '{0}' is invalid for option '{1}'", arg, option.LongName);
						Environment.Exit (1);
					}

					// Return to the previous state
					state = (ParseState) stack.Pop();

					break;
				default:
					Console.WriteLine ("Unhandled state '{0}'", state);
					Environment.Exit (1);
					break;
				}
			}

			// The arguments ran out while a value was still expected, e.g. "--foo" as the last
			// word.
			if (state == ParseState.OptionValue) {
				Console.WriteLine ("ERROR: A value for option '{0}' was not specified", option.LongName);
				Environment.Exit (1);
			}

			if (commandRequired && command == null) {
				Console.WriteLine ("ERROR: no command was specified");
				PrintUsage ();
				Environment.Exit (1);
			}

			// Run the command (unless no command was specified on the command line)
			if (command != null) {
				// Ctrl-C is routed to the command's Terminate before it runs.
				UnixSignal.RegisterHandler (Signum.SIGINT, new SignalHandler (command.Command.Terminate));
				command.Command.Execute ((string []) cmd_args.ToArray (typeof (string)));
			}
		}

		/// <summary>
		/// Splits on the first '=' only, so "--opt=a=b" gives the value "a=b". A bare "--" or a
		/// multi-letter "-ab" is not an option.
		/// </summary>
		static IOption ParseOption (CommandInfo info, string arg)
		{
			string name;
			string val = null;

			// Check if the argument contains an equal sign
			string [] opt = arg.Split (new Char [] {'='}, 2);
			name = opt [0];
			if (opt.Length > 1) {
				val = opt [1];
			}

			IOption rv = null;

			if (name.StartsWith (LongOptionPrefix) && name.Length > LongOptionPrefix.Length) {
				// Long option name, see if we know about this option
				string oname = name.Substring (LongOptionPrefix.Length);
				rv = FindOption (info, oname, false);
			} else if (name.StartsWith (ShortOptionPrefix) && name.Length == (ShortOptionPrefix.Length + 1)) {
				// Short option name
				string oname = name.Substring(ShortOptionPrefix.Length);
				rv = FindOption (info, oname, true);
			} else {
				// Hmm.. must be another arg
				return null;
			}

			// If we don't have an option for this name, return null
			if (rv == null) {
				return null;
			}

			// If the value type is bool, this is a flag
			// option only, and we can set the value now.
			if (rv.ValueType == typeof (bool)) {
				// A bool option is set true whenever it appears; any "=value" is ignored.
				rv.Value = true;
			} else if (val != null) {
				try {
					rv.Value = Convert.ChangeType (val, rv.ValueType);
				} catch (FormatException) {
					Console.WriteLine ("ERROR: Argument '{0}' is invalid for option '{1}'", val, rv.LongName);
					Environment.Exit (1);
				}
			}
			
			return rv;
		}

		/// <summary>
		/// With a command, only its own options are searched, so general options are not recognised
		/// after the command name.
		/// </summary>
		static IOption FindOption (CommandInfo info, string optname, bool shortname)
		{
			// Check options available for the supplied command
			ICollection opts;

			if (info != null) {
				opts = info.Options;
			} else {
				opts = options;
			}

			foreach (IOption opt in opts) {
				// The first match wins, so a duplicate name never reaches later options.
				if (shortname && opt.ShortName == optname[0]) {
					return opt;
				} else if (!shortname && opt.LongName == optname) {
					return opt;
				}
			}

			return null;
		}

		static CommandInfo ParseCommand (string arg)
		{
			foreach (CommandInfo info in commands) {
				if (arg == info.Command.Name || Array.IndexOf (info.Command.Aliases, arg) != -1) {
					// Found a command
					return info;
				}
			}
			
			return null;
		}

		class CommandComparer : IComparer {
			public int Compare (object a, object b)
			{
				CommandInfo ca = (CommandInfo) a;
				CommandInfo cb = (CommandInfo) b;
				// Joining with ":" orders first by category, then by name.
				return String.Compare (ca.Command.Category + ":" + ca.Command.Name,
						       cb.Command.Category + ":" + cb.Command.Name);
			}
		}
	}
}
