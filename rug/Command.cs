/*
 * Base class for the tool's commands. Subclasses override the descriptive properties and the
 * parameterless Execute, while Execute(string[]) stores the arguments, pings a sleeping daemon
 * awake and then dispatches to the override. GetUserDefaultArgs merges defaults from ~/.rugrc and
 * the RUG_ARGS environment variable into the argument lists. The static helpers translate
 * messages, activate remote objects and report problems; Error ends the process with status 1.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

using Novell.Talsario.Utility;
using Mono.Unix;
using Mono.Unix.Native;


namespace Novell.Talsario.Rug
{
    [Hidden]
    public class Command : ICommand
    {
        /// <summary>
        /// Set by Execute(string[]) before the parameterless Execute runs, and null until then.
        /// </summary>
        protected string[] RemainingArguments;

        public Command()
        {
        }

        public virtual string Name
        {
            get { return "Unknown!"; }
        }

        public virtual string[] Aliases
        {
            get { return new string[0]; }
        }

        public virtual bool IsHidden
        {
            get { return false; }
        }

        public virtual bool IsBasic
        {
            get { return false; }
        }

        public virtual bool IsLocal
        {
            get { return false; }
        }

        public virtual string Category
        {
            get { return "Other"; }
        }

        public virtual string Arguments
        {
            get { return "..."; }
        }

        public virtual string Description
        {
            get { return ""; }
        }

        /// <summary>
        /// By default any signal ends the process with status 1.
        /// </summary>
        public virtual void Terminate(Signum sig)
        {
            Exit(1);
        }

        /// <summary>
        /// Reads ~/.rugrc line by line. A line starting with rug adds the rest of the line to
        /// rug_args, a line starting with this command's Name adds it to cmd_args, and any other
        /// line is skipped. Each line's words go to the front of the list, so later lines end up
        /// ahead of earlier ones. A read error is swallowed and leaves the lists as far as they
        /// got.
        /// </summary>
        private void ReadRCFile(ref ArrayList rug_args, ref ArrayList cmd_args)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".rugrc");

            if (!File.Exists(file))
                return;

            try
            {
                using (StreamReader r = new StreamReader(file))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Remove comments
                        int i = line.IndexOf('#');

                        if (i > 0)
                            line = line.Substring(0, i);

                        if (line.StartsWith("rug"))
                        {
                            line = line.Substring("rug".Length);
                            rug_args.InsertRange(0, line.Split(' '));
                        }
                        else if (line.StartsWith(Name))
                        {
                            line = line.Substring(Name.Length);
                            cmd_args.InsertRange(0, line.Split(' '));
                        }
                    }
                }
            }
            catch (Exception e)
            { // eat the error
            }
        }

        /// <summary>
        /// Changes both lists in place and then returns rug_args followed by cmd_args. The switches
        /// --ignore-rc-file and --ignore-env are looked for only in rug_args. RUG_ARGS is inserted
        /// after the rc file, so its words come first: with rc line 'rug -x', RUG_ARGS '-y' and
        /// rug_args ['-z'], the result is -y, then the rc words, then -z.
        /// </summary>
        public string[] GetUserDefaultArgs(ArrayList rug_args, ArrayList cmd_args)
        {
            if (!rug_args.Contains("--ignore-rc-file"))
                ReadRCFile(ref rug_args, ref cmd_args);

            if (!rug_args.Contains("--ignore-env"))
            {
                string s = Environment.GetEnvironmentVariable("RUG_ARGS");
                if (s != null)
                    rug_args.InsertRange(0, s.Split(' '));
            }

            string[] val = new string[rug_args.Count + cmd_args.Count];
            int i = 0;

            foreach (string arg in rug_args)
                val[i++] = arg;

            foreach (string arg in cmd_args)
                val[i++] = arg;

            return val;
        }

        public virtual void Execute(string[] args)
        {
            RemainingArguments = args;

            // Pinging through IDaemonHealth wakes the daemon before the command's own remote
            // calls.
            if (RemotingUtility.IsDaemonSleeping)
            {
                Console.Write("Waking up TALDETO...");

                IDaemonHealth health
                    = (IDaemonHealth)
                      Activate("IDaemonHealth", typeof(IDaemonHealth));

                health.Ping();

                Console.WriteLine (Command.GetString ("Done"));
            }

            Execute();
        }

        public virtual void Execute()
        {
            // do nothing
        }

        public static string GetString(string input)
        {
            return Catalog.GetString(input);
        }

        public static object Activate(string location, Type type)
        {
            return RemotingUtility.Activate(location, type);
        }

        protected void Sponsor(object o)
        {
            RemotingUtility.Sponsor((MarshalByRefObject) o);
        }

        /// <summary>
        /// Unwraps one TargetInvocationException level so the message comes from the exception the
        /// invoked code threw; in debug mode the full ToString, stack trace included, is printed.
        /// </summary>
        public static void Error(Exception e)
        {
            if (e is TargetInvocationException)
                e = e.InnerException;

            if (Rug.Debug)
                Error(e.ToString());
            else
                Error(e.Message);
        }

        public static void Error(IProgress progress)
        {
            if (Rug.Debug)
                Error("{0}: {1}", progress.Message, progress.Exception);
            else
                Error(progress.Message);
        }

        /// <summary>
        /// Exits through the C library exit, so no code after an Error call runs; Warning below
        /// prints the same way but keeps running.
        /// </summary>
        public static void Error(string message, params object[] args)
        {
            Console.Error.WriteLine(GetString("ERROR: ")
                              + String.Format(message, args));
            Exit(1);
        }

        public static void Warning(string message, params object[] args)
        {
            Console.Error.WriteLine(GetString("WARNING: ")
                                    + String.Format(message, args));
        }

        public static void Exit(int val)
        {
            Stdlib.exit(val);
        }
    }
}
