/*
 * Writes the package manager's system-information dump, which it returns as one byte array, to the
 * single file named on the command line.
 */
using System.IO;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	class DumpCommand : Command {

		public DumpCommand () { }

		public override string Name {
			get { return "dump"; }
		}
		public override string Description {
			get { return GetString ("Get an dump of system information as a sqlite database"); }
		}
		public override string Arguments {
			get { return "filename"; }
		}
		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
									     typeof (IPackageManager));

			if (RemainingArguments.Length != 1) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			byte [] dump = packageManager.Dump ();
			// FileMode.Create replaces any existing file of that name, and the using block closes
			// the stream even if the write throws.
			using (FileStream fout = File.Open (RemainingArguments[0], FileMode.Create)) {
				fout.Write (dump, 0, dump.Length);
			}
		}
	}
}
