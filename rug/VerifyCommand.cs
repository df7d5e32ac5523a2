/*
 * Checks the installed system's dependencies. It waits for the daemon's refresh and then asks the
 * package manager to verify the system. A resolver failure is reported through Error; otherwise
 * the command either reports success or passes the resolver's proposed actions to the inherited
 * Transact.
 */
using System;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Utility;
using ResolverInfo = Novell.Talsario.Taldeto.Packaging.Public.ResolverInfo;

namespace Novell.Talsario.Rug {
	class VerifyCommand : TransactionCommand {
		public VerifyCommand () { }

		public override string Name {
			get { return "verify"; }
		}

		public override string[] Aliases {
			get { return new String[] { "ve" }; }
		}

		public override string Description {
			get { return GetString ("Verify system dependencies"); }
		}

		public override string Arguments {
			get { return ""; }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}


		public override void Execute ()
		{
			DaemonHelper.WaitForRefresh ();
			ResolverInfo resolver = PackageManager.VerifySystem ();

			// The failure text is passed through GetString before it is reported.
			if (! resolver.IsSuccess)
				Error (GetString (resolver.FailureInfo));

			// A result with no items means nothing needs changing, so no transaction is started.
			if (resolver.Items.Length < 1) {
				Console.WriteLine (GetString ("System successfully verified."));
				return;
			}

			Transact (PackageManager, resolver, false);
		}
	}
}
