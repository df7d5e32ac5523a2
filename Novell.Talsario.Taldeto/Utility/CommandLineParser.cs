/*
 * Registers command-line options and commands in two static lists and parses an argument array
 * against them. Options found on non-command types become general options, while each ICommand
 * instance is stored with its own options. Registration must happen before Parse or PrintUsage,
 * since both read these lists. Parse walks the arguments as a small state machine: general options
 * and a command name come first, then that command's options and free arguments. The chosen
 * command's Execute receives the leftovers, while help and errors print to the console and end the
 * process.
 */
using System;
using System.Reflection;
using System.Collections;
using Mono.Unix;

namespace Novell.Talsario.Utility
{
    public class CommandLineParser
    {
        private static readonly string ShortOptionPrefix = "-";
        private static readonly string LongOptionPrefix = "--";

        /// <summary>
        /// Shared by every caller in the process and never cleared, so registering a type twice
        /// lists its options or command twice.
        /// </summary>
        private static ArrayList options = new ArrayList ();
        private static ArrayList commands = new ArrayList ();

        /// <summary>
        /// Pairs a registered command with the options that are searched only after its name has
        /// been parsed.
        /// </summary>
        private class CommandInfo
        {
            public ICommand Command;
            public IOption[] Options;

            public CommandInfo (ICommand command, IOption[] options)
            {
                this.Command = command;
                this.Options = options;
            }
        }

        // Look for commands in this assembly
        public static void AutoRegister (Assembly assembly)
        {
            Type[] types = assembly.GetTypes ();
            foreach (Type type in types) {
                AutoRegister (type);
            }
        }

        // This scans the specified type for Option attributes and, if it is
        // a non-hidden, non-abstract ICommand, adds it as a command
        public static void AutoRegister (Type type)
        {
            ICommand command = null;
            ArrayList list = new ArrayList ();
            // inherit is false, so a Hidden attribute on a base class does not hide a derived
            // command.
            bool cmdHidden = Attribute.GetCustomAttribute (type, typeof (HiddenAttribute), false) == null ? false : true;

            // A concrete visible command is created with its parameterless constructor; an
            // abstract or hidden one returns before its members are scanned, so its options are
            // not registered either.
            if (! cmdHidden && ! type.IsAbstract && typeof (ICommand).IsAssignableFrom (type)) {
                command = (ICommand) Activator.CreateInstance (type);
            } else if (typeof (ICommand).IsAssignableFrom (type)) {
                return; // done if we have an abstract or hidden ICommand.
            }

            // GetMembers returns public members only, so Option attributes on non-public fields
            // are not seen.
            foreach (MemberInfo member in type.GetMembers ()) {
                OptionAttribute attr = Attribute.GetCustomAttribute (member, typeof (OptionAttribute)) as OptionAttribute;
                if (attr != null) {
                    // For a non-command type command is still null, so these options read and
                    // write static members.
                    IOption opt = new AutoOption (attr, member, command);
                    list.Add (opt);
                }
            }
            if (command != null) {
                Register (command, (IOption[]) list.ToArray (typeof (IOption)));
            } else {
                // General options are matched only while no command has been parsed yet.
                options.AddRange (list); // these are all general options
            }
        }
        
        public static void AutoRegister ()
        {
            // GetCallingAssembly gives the assembly of the method that called this overload, so
            // commands in other assemblies need the Assembly overload.
            AutoRegister (Assembly.GetCallingAssembly ());
        }

        public static void Register (IOption option)
        {
            options.Add (option);
        }

        public static void Register (ICommand cmd, IOption[] options)
        {
            commands.Add (new CommandInfo (cmd, options));
        }

        private static string RenderOptionArgs (IOption opt)
        {
            // A short name of '\0' means none; the four spaces line the long name up with the "-v,
            // " form, so "-v, --verbose" and "    --quiet" start their long names in the same
            // column.
            if (opt.ShortName != '\0') {
                return String.Format ("{0}{1}, {2}{3}", ShortOptionPrefix, opt.ShortName,
                    LongOptionPrefix, opt.LongName);
            } else {
                return String.Format ("    {0}{1}", LongOptionPrefix, opt.LongName);
            }
        }

        public static void PrintOptions (ICollection opts)
        {
            // The first pass finds the widest rendered switch so the second can pad all of them
            // alike; a widest "-v, --verbose" of 13 characters pads every switch to 18 before its
            // description.
            int maxlen = 0;
            foreach (IOption opt in opts) {
                int len = RenderOptionArgs (opt).Length;
                if (len > maxlen) {
                    maxlen = len;
                }
            }

            foreach (IOption opt in opts) {
                string arg = RenderOptionArgs (opt);
                Console.WriteLine (arg.PadRight (maxlen + 5) + opt.Description);
            }
        }
        
        private static string RenderCommandArgs (ICommand cmd)
        {
            if (cmd.Alias != null) {
                return String.Format ("{0} ({1})", cmd.Name, cmd.Alias);
            } else {
                return cmd.Name;
            }
        }

        public static void PrintUsage (string app)
        {
            if (commands.Count > 0) {
                Console.WriteLine (GettextCatalog.GetString ("Usage: {0} <options> <command> <command-options> ..."), app);
            } else {
                Console.WriteLine (GettextCatalog.GetString ("Usage: {0} <options>"), app);
            }

            Console.WriteLine ("");
            if (commands.Count > 0) {
                Console.WriteLine (GettextCatalog.GetString ("General Options:"));
            }
            PrintOptions (options);

            // Sorting by "Category:Name" groups commands of one category together, which the loop
            // below relies on to print each category header once; the shared list is reordered in
            // place.
            commands.Sort (new CommandComparer ());
            string lastCat = null;

            int maxlen = 0;
            foreach (CommandInfo info in commands) {
                int len = RenderCommandArgs (info.Command).Length;
                if (len > maxlen) {
                    maxlen = len;
                }
            }
            
            foreach (CommandInfo info in commands) {
                // A header is printed whenever the category differs from the previous command's; a
                // null category on the first command prints none.
                if (lastCat != info.Command.Category) {
                    lastCat = info.Command.Category;
                    Console.WriteLine ("");
                    Console.WriteLine (lastCat + ":");
                }

                Console.WriteLine ("  " + RenderCommandArgs (info.Command).PadRight (maxlen + 5) +
                    info.Command.Description);
            }
        }

        private static void PrintUsage (string app, CommandInfo info)
        {
            if (info.Options.Length > 0) {
                Console.WriteLine (GettextCatalog.GetString ("Usage: {0} <options> {1} <options> {2}"), app,
                    info.Command.Name, info.Command.Arguments);
            } else {
                Console.WriteLine (GettextCatalog.GetString ("Usage: {0} <options> {1} {2}"), app,
                    info.Command.Name, info.Command.Arguments);
            }

            Console.WriteLine ("");
            Console.WriteLine ("'{0}' - {1}", info.Command.Name, info.Command.Description);
            Console.WriteLine ("");

            if (info.Options.Length > 0) {
                PrintOptions (info.Options);
                Console.WriteLine ("");
            }
            Console.WriteLine (GettextCatalog.GetString ("General Options:"));
            Console.WriteLine ("");
            PrintOptions (options);
        }

        private class CommandComparer : IComparer
        {
            public int Compare (object a, object b)
            {
                CommandInfo l = (CommandInfo) a;
                CommandInfo r = (CommandInfo) b;
                // Culture-sensitive comparison of "Category:Name", so "Admin:list" sorts before
                // "Admin:search" and both before "User:add".
                return String.Compare (l.Command.Category + ":" + l.Command.Name,
                    r.Command.Category + ":" + r.Command.Name);
            }
        }

        public static void Parse (string app, string[] arguments)
        {
            Parse (app, arguments, false);
        }

        public static void Parse (string app, string[] arguments, bool commandRequired)
        {
            // The stack saves the state to return to after an option's value is read, so a
            // value-taking option works both before and after the command name.
            Stack stack = new Stack ();
            ParseState state = ParseState.None;

            IOption opt = null;
            CommandInfo info = null;
            ArrayList cmdOptions = new ArrayList ();

            foreach (string arg in arguments) {
                // Empty arguments are skipped in every state, so an empty string can never serve
                // as an option's value.
                if (arg == String.Empty) {
                    continue;
                }
                switch (state) {
                case ParseState.None:
                    if (arg == LongOptionPrefix + "help") {
                        PrintUsage (app);
                        Environment.Exit (0);
                    }
                    opt = ParseOption (info, arg);
                    // An option given with = or a bool flag needs nothing more; otherwise the next
                    // argument is its value, even when the option holds one already.
                    if (opt != null && (opt.ValueType == typeof (Boolean) || arg.IndexOf ('=') >= 0)) {
                        continue;
                    } else if (opt != null) {
                        stack.Push (state);
                        state = ParseState.OptionValue;
                        continue;
                    }

                    // Anything that is not a known option must be a command name or alias. Once
                    // one matches, later arguments are checked against that command's options
                    // only, and general options given after the command fall through to its free
                    // arguments.
                    info = ParseCommand (arg);
                    if (info != null) {
                        state = ParseState.CommandOption;
                        continue;
                    }
                    // An unknown switch and an unknown word both end here with exit code 1.
                    Console.WriteLine (GettextCatalog.GetString ("ERROR: Argument '{0}' is invalid"), arg);
                    PrintUsage (app);
                    Environment.Exit (1);
                    break;
                case ParseState.CommandOption:
                    // --help after a command shows that command's usage instead of the general
                    // one.
                    if (arg == LongOptionPrefix + "help") {
                        PrintUsage (app, info);
                        Environment.Exit (0);
                    }
                    opt = ParseOption (info, arg);
                    if (opt != null && (opt.ValueType == typeof (Boolean) || arg.IndexOf ('=') >= 0)) {
                        continue;
                    } else if (opt != null) {
                        stack.Push (state);
                        state = ParseState.OptionValue;
                        continue;
                    }
                    // Unrecognized arguments after the command, including ones starting with a
                    // dash, are collected in order for Execute.
                    cmdOptions.Add (arg);
                    break;
                case ParseState.OptionValue:
                    try {
                        // The raw argument is converted to the option's type, e.g. "42" for an
                        // Int32 option; only FormatException is reported here, and other
                        // conversion exceptions propagate.
                        opt.Value = Convert.ChangeType (arg, opt.ValueType);
                    } catch (FormatException) {
                        Console.WriteLine (GettextCatalog.GetString ("ERROR: Argument '{0}' is invalid for option '{1}'"),
                            arg, opt.LongName);
                        Environment.Exit (1);
                    }
                    state = (ParseState) stack.Pop ();
                    break;
                default:
                    Console.WriteLine (GettextCatalog.GetString ("Unhandled state '{0}'"), state);
                    Environment.Exit (1);
                    break;
                }
            }

            // The last argument was a value-taking option with nothing after it.
            if (state == ParseState.OptionValue) {
                Console.WriteLine (GettextCatalog.GetString ("ERROR: A value for option '{0}' was not specified"), opt.LongName);
                Environment.Exit (1);
            }

            if (commandRequired && info == null) {
                Console.WriteLine (GettextCatalog.GetString ("ERROR: no command was specified"));
                PrintUsage (app);
                Environment.Exit (1);
            }
            
            if (info != null) {
                // Execute runs only when a command was named; with none, parsing just leaves
                // option values set.
                info.Command.Execute ((string[]) cmdOptions.ToArray (typeof (string)));
            }
        }

        private static IOption ParseOption (CommandInfo info, string arg)
        {
            string opt;
            string val = null;

            // Splitting at the first '=' only keeps later ones in the value: "--define=a=b" gives
            // name "--define" and value "a=b".
            string[] split = arg.Split (new Char [] { '=' }, 2);
            opt = split[0];
            if (split.Length > 1) {
                val = split[1];
            }

            IOption option = null;
            // The long form needs at least one character after "--". A bare "--" fails that test,
            // matches the short form below and is looked up as short name '-'. The short form
            // takes exactly one character, so "-xy" is not an option.
            if (opt.StartsWith (LongOptionPrefix) && opt.Length > LongOptionPrefix.Length) {
                string opt_name = opt.Substring (LongOptionPrefix.Length);
                option = FindOption (info, opt_name, false);
            } else if (opt.StartsWith (ShortOptionPrefix) && opt.Length == ShortOptionPrefix.Length + 1) {
                string opt_name = opt.Substring (ShortOptionPrefix.Length);
                option = FindOption (info, opt_name, true);
            } else {
                return null;
            }

            if (option == null) {
                return null;
            }
            // a bool can always take no arg like --foo, --foo=true, --foo=false
            if (option.ValueType == typeof (Boolean) && val == null) {
                option.Value = true;
            } else if (val != null) {
                try {
                    option.Value = Convert.ChangeType (val, option.ValueType);
                } catch (FormatException) {
                    Console.WriteLine (GettextCatalog.GetString ("ERROR: Argument '{0}' is invalid for option '{1}'"),
                        val, option.LongName);
                    Environment.Exit (1);
                }
            }
            
            // A non-bool option without '=' comes back with its value untouched, which tells Parse
            // to read the next argument.
            return option;
        }

        private static IOption FindOption (CommandInfo info, string optname, bool shortname)
        {
            ICollection opts;
            if (info != null) {
                opts = info.Options;
            } else {
                opts = options;
            }

            foreach (IOption option in opts) {
                // The first option in registration order whose short or long name matches wins.
                if (shortname && option.ShortName == optname[0]) {
                    return option;
                } else if (!shortname && option.LongName == optname) {
                    return option;
                }
            }

            return null;
        }

        private static CommandInfo ParseCommand (string arg)
        {
            foreach (CommandInfo info in commands) {
                // A command is found by exact, case-sensitive match on name or alias; the first
                // registered match wins.
                if (arg == info.Command.Name || arg == info.Command.Alias) {
                    return info;
                }
            }

            return null;
        }
    }
}
