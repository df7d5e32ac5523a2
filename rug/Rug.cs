using System;
using System.Collections;

using Mono.Unix;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	/// <summary>
	/// The entry point: holds the general options and runs the command named on the command line.
	/// </summary>
	public class Rug {

		[Option ("Print debugging information", 'd', "debug")]
		public static bool Debug;

		[Option ("Print less progress output", 'q', "quiet")]
		public static bool QuietOutput;

		// Command.GetUserDefaultArgs looks for these in the raw arguments; they are
		// registered so that the parser accepts them.
		[Option ("Don't read ~/.rugrc", "ignore-rc-file")]
		public static bool IgnoreRCFile;

		[Option ("Don't read the RUG_ARGS environment variable", "ignore-env")]
		public static bool IgnoreEnv;

		/// <summary>
		/// A size in bytes for display, e.g. "1.5 MB".
		/// </summary>
		public static string FormatBytes (long bytes)
		{
			string [] units = new string [] { "KB", "MB", "GB", "TB" };

			if (bytes < 0)
				return null;

			if (bytes < 1024)
				return String.Format ("{0} B", bytes);

			double size = bytes / 1024.0;
			int i = 0;
			while (size >= 1024 && i < units.Length - 1) {
				size /= 1024;
				i++;
			}

			return String.Format ("{0:0.0} {1}", size, units [i]);
		}

		// Finds a command by name or alias among those the parser registers.
		static Command FindCommand (string name)
		{
			foreach (Type t in typeof (Rug).Assembly.GetTypes ()) {
				if (t.IsAbstract || ! typeof (Command).IsAssignableFrom (t)
				    || Attribute.GetCustomAttribute (t, typeof (HiddenAttribute), false) != null)
					continue;

				Command cmd = (Command) Activator.CreateInstance (t);
				if (cmd.Name == name || Array.IndexOf (cmd.Aliases, name) >= 0)
					return cmd;
			}

			return null;
		}

		// Only the user's own arguments, the last ones of the list, may be empty strings.
		static void AddArgs (ArrayList to, ArrayList from, int own)
		{
			for (int i = 0; i < from.Count; i++) {
				string arg = (string) from [i];
				if (arg != "" || i >= from.Count - own)
					to.Add (arg);
			}
		}

		/// <summary>
		/// Adds the arguments of ~/.rugrc and RUG_ARGS. The general options, all flags, come
		/// before the command name, so the first other word names the command.
		/// </summary>
		static string [] AddUserDefaultArgs (string [] args)
		{
			int pos = 0;
			while (pos < args.Length && args [pos].StartsWith ("-"))
				pos++;

			if (pos == args.Length)
				return args;

			Command cmd = FindCommand (args [pos]);
			if (cmd == null)
				return args;

			ArrayList rug_args = new ArrayList ();
			ArrayList cmd_args = new ArrayList ();
			for (int i = 0; i < args.Length; i++) {
				if (i < pos)
					rug_args.Add (args [i]);
				else if (i > pos)
					cmd_args.Add (args [i]);
			}

			int own_rug = rug_args.Count;
			int own_cmd = cmd_args.Count;

			// The lists are extended in place.
			cmd.GetUserDefaultArgs (rug_args, cmd_args);

			ArrayList all = new ArrayList ();
			AddArgs (all, rug_args, own_rug);
			all.Add (args [pos]);
			AddArgs (all, cmd_args, own_cmd);

			return (string []) all.ToArray (typeof (string));
		}

		public static int Main (string [] args)
		{
			// Options translate their descriptions when registered, so this comes first.
			Catalog.Init ("rug", BuildConfig.LOCALEDIR);

			CommandLineParser.AutoRegister (typeof (Rug).Assembly);

			args = AddUserDefaultArgs (args);

			try {
				CommandLineParser.Parse ("rug", args, true);
			} catch (Exception e) {
				Command.Error (e);
			}

			return 0;
		}
	}
}
