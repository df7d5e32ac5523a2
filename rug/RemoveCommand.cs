/*
 * Implements the remove command. It walks the remaining arguments and looks up each non-option
 * argument as a resolvable of the current type, matched by user string within the '@system'
 * catalog. All matches are gathered as removals, resolved with no installs, and passed to Transact
 * with download-only off.
 */
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Packaging.Public;
using System.Collections;

namespace Novell.Talsario.Rug {
	internal class RemoveCommand : TransactionCommand {
		public RemoveCommand() {}

		public override string Name {
			get {
				return "remove";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "rm" };
			}
		}

		public override string Description {
			get {
				return GetString("Remove packages");
			}
		}

		public override string Category {
			get {
				return GetString("Package management");
			}
		}

		public override string Arguments {
			get {
				return "[-t resolvableType] resolvable1 [resolvable2] ...";
			}
		}

		public override void Execute()
		{
			ArrayList removalsList = new ArrayList();
			int len = RemainingArguments.Length;
			string type = "package";
			for (int i = 0; i < len; i++) {
				string arg = RemainingArguments[i];
				if (arg == "-t") {
					// The type value must follow -t: with three arguments and -t at index 2, len 3
					// <= 3 reports the error.
					if (len <= i + 1) {
						Command.Error(GetString("-t specified without resolvable type."));
					}
					// Pre-increment consumes the type argument so it is not looked up as a
					// resolvable; the type stays in force for all later arguments.
					type = RemainingArguments[++i];
					continue;
				}
				ArrayList query = new ArrayList();
				query.Add("CatalogId");
				query.Add("=");
				query.Add("@system");
				query.Add("and");
				query.Add("UserString");
				query.Add("=");
				query.Add(arg);
						
				ResolvableInfo[] matches = FindResolvables(type, query);
				if (matches.Length < 1) {
					Command.Error(GetString("Can not find resolvable '{0}'"), arg);
				}
				removalsList.AddRange(matches);
			}
			
			ResolvableInfo[] removals = (ResolvableInfo[]) removalsList.ToArray(typeof (ResolvableInfo));
					
			ResolverInfo resolver = ResolveDeps(PackageManager, new ResolvableInfo[0],
					removals);
			
			Transact(PackageManager, resolver, false);
		}
	}
}
