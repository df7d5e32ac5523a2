/*
 * Defines the rug commands that list, add and delete bundle locks through the daemon's
 * IBundleManager. The list numbers locks from 1 in the order GetLocks returns them. Delete calls
 * GetLocks again and maps each given number back to an array index, so a number only picks the
 * intended lock if the lock list has not changed since it was shown. Add builds a BundleLockInfo
 * that uses -1 for "no version" and null for "no catalog".
 */
using System;

using Mono.Unix;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	/// <summary>
	/// This the bundle-lock-list command.
	/// List the bundle locks on this system
	/// </summary>
	internal class BundleLockListCommand : Command {
		public override string Name {
			get { return "bundle-lock-list"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bll" }; }
		}

		public override string Description {
			get { return GetString("List bundle locks"); }
		}

		public override string Category {
			get { return GetString("Bundle management"); }
		}

		public override void Execute() {
			IBundleManager bundle_manager = (IBundleManager) Activate("IBundleManager", typeof(IBundleManager));
			
			Formatter formatter = new Formatter("#", GetString("Name"), GetString("Version"), GetString("Catalog"));
			
			BundleLockInfo[] locks = bundle_manager.GetLocks();
			for (int i = 0; i < locks.Length; ++i) {
				BundleLockInfo info = locks[i];
				
				// A version of -1 is what bundle-lock-add stores when only a name is given, and it
				// is shown here as *.
				string version = info.Version != -1 ? info.Version.ToString() : "*";

				// The 1-based row number is the value that bundle-lock-delete takes as its
				// argument.
				formatter.AddRow(i + 1, info.Name, version, info.CatalogName);
			}

			if (formatter.Count > 0) Console.WriteLine(formatter);
			else Console.WriteLine(GetString("--- No bundle locks found ---"));
		}
	}
	
	/// <summary>
	/// This the bundle-lock-add command.
	/// Add a bundle lock on the current system
	/// </summary>
	internal class BundleLockAddCommand : Command {
		public override string Name {
			get { return "bundle-lock-add"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bla" }; }
		}

		public override string Description {
			get { return GetString("Add a bundle lock rule"); }
		}

		public override string Category {
			get { return GetString("Bundle management"); }
		}
		
		public override string Arguments {
			get { return "<name or pattern> [<version>]"; }
		}
		
		[Option ("Catalog to match in lock", 'c', "catalog")]
		public string catalog;

		public override void Execute() {
			IBundleManager bundle_manager = (IBundleManager) Activate("IBundleManager", typeof(IBundleManager));
			
			// Any field the arguments do not set keeps its marker value: null for Name and
			// CatalogName, and -1 for Version.
			BundleLockInfo info = new BundleLockInfo();
			info.Name = null;
			info.Version = -1;
			info.CatalogName = null;

			// arugments are a name v
			if (RemainingArguments.Length == 1) {
				info.Name = RemainingArguments[0];
			} else if (RemainingArguments.Length == 2) {				
				info.Name = RemainingArguments[0];
				// Convert.ToInt32 throws if the version is not a whole number that fits in an int,
				// for example "1.2".
				info.Version = Convert.ToInt32(RemainingArguments[1]);
			} else {
				// With zero arguments, or with more than two, the command prints usage and exits
				// with status 1.
				CommandLineParser.PrintUsage(this);
				Command.Exit(1);
			}
			
			if (catalog != null) {
				// FindCatalog accepts a display name, any casing or a wildcard pattern, but the
				// lock stores the matched catalog's internal Name.
				info.CatalogName = Catalogs.FindCatalog(catalog).Name;
			}
			
			bundle_manager.AddLock(info);
			
			Console.WriteLine(GetString("Bundle lock was successfully added."));
		}
	}
	
	/// <summary>
	/// This the bundle-lock-delete command.
	/// Delete a bundle lock on the current system
	/// </summary>
	internal class BundleLockDeleteCommand : Command {
		public override string Name {
			get { return "bundle-lock-delete"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bld" }; }
		}

		public override string Description {
			get { return GetString("Delete a bundle lock"); }
		}

		public override string Category {
			get { return GetString("Bundle management"); }
		}
		
		public override string Arguments {
			get { return "<lock #> ..."; }
		}
		
		public override void Execute() {
			IBundleManager bundle_manager = (IBundleManager) Activate("IBundleManager", typeof(IBundleManager));
			
			BundleLockInfo[] locks = bundle_manager.GetLocks();

			// The exit status becomes 0 once any lock has been removed; otherwise it stays 1,
			// including when no arguments are given.
			int exit_value = 1;
			
			foreach (string s_lock in RemainingArguments) {
				int number = -1;				
				try {
					// The shown numbers start at 1, so "3" becomes index 2. Text that is not a
					// number leaves the value at -1 and goes to the warning branch.
					number = Convert.ToInt32(s_lock)-1;
				} catch (Exception) { }
				
				if (number >= 0 && number < locks.Length) {
					try {
						bundle_manager.RemoveLock(locks[number]);
						Console.WriteLine(GetString("Lock '{0}' removed successfully."), s_lock);
						exit_value = 0;
					} catch (Exception e) {
						Command.Error(GetString("Can not remove lock '{0}': {1}"), s_lock, e.Message);
					}
				} else {
					Command.Warning(String.Format(GetString("Ignoring invalid lock number '{0}'"), s_lock));
				}
			}
			
			Exit (exit_value);
		}
	}
}
