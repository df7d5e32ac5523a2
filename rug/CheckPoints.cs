/*
 * Three console commands manage named check points through the IPackageManager service, which each
 * command activates by name inside Execute. One lists them as a Name/Date table, one adds a name
 * with an optional date, and one removes the given names one at a time. Dates for new check points
 * are parsed by RollbackCommand.ParseDate, so checkpoint-add accepts the same date forms that
 * rollback does.
 */
using System;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	class CheckPointsCommand : Command {
		public CheckPointsCommand () { }

		public override string Name {
			get { return "checkpoints"; }
		}

		public override string[] Aliases {
			get { return new string[] { "cp" }; }
		}

		public override string Description {
			get { return GetString ("Get a list of saved check points"); }
		}

		public override string Arguments {
			get { return ""; }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}


		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
										     typeof (IPackageManager));

			CheckPoint[] checkpoints = packageManager.GetCheckPoints ();

			// An empty list prints a message and calls Exit with status 0 instead of building an
			// empty table.
			if (checkpoints.Length == 0) {
				Console.WriteLine (GetString ("No check points found."));
				Exit (0);
			}

			Formatter form = new Formatter (GetString("Name"),
							GetString("Date"));

			foreach (CheckPoint cp in checkpoints)
				form.AddRow (cp.Name, cp.Date);

			Console.WriteLine (form);
		}
	}




	class CheckPointAddCommand : Command {
		public CheckPointAddCommand () { }

		public override string Name {
			get { return "checkpoint-add"; }
		}

		public override string [] Aliases {
			get { return new string [] {"cpa"}; }
		}

		public override string Description {
			get { return GetString ("Add a check point"); }
		}

		public override string Arguments {
			get { return "<name> [date]"; }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
									     typeof (IPackageManager));

			if (RemainingArguments.Length == 0)
				Error ("No check point given");

			// Only the first two arguments are read, and anything after the date is ignored.
			string name = RemainingArguments [0];
			DateTime date = DateTime.Now;
			// Without a second argument the check point gets the current local time. With one,
			// such as "3 days ago" quoted as a single argument, ParseDate turns it into a
			// DateTime.
			if (RemainingArguments.Length > 1)
				date = RollbackCommand.ParseDate (RemainingArguments [1]);

			packageManager.AddCheckPoint (name, date);

			Console.WriteLine (GetString ("Added check point '{0}'"), name);
		}
	}




	class CheckPointRemoveCommand : Command {
		public CheckPointRemoveCommand () { }

		public override string Name {
			get { return "checkpoint-remove"; }
		}

		public override string [] Aliases {
			get { return new string [] {"cpr"}; }
		}

		public override string Description {
			get { return GetString ("Remove a check point"); }
		}

		public override string Arguments {
			get { return "<name> <name> ..."; }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
									     typeof (IPackageManager));

			if (RemainingArguments.Length == 0)
				Error ("No check point given");

			// Names are handled in order, so any names before a missing one have already been
			// removed when the missing name's error is reported.
			foreach (string name in RemainingArguments) {
				CheckPoint c = packageManager.LookupCheckPoint (name);
				// A failed lookup is signalled by a value equal to CheckPoint.Empty, not by null.
				if (c.Equals (CheckPoint.Empty))
					Error (GetString ("No check point named '{0}' was found."), name);
				packageManager.RemoveCheckPoint (c);
				Console.WriteLine (GetString ("Removed check point '{0}'"), name);
			}
		}
	}
}
