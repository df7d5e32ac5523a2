/*
 * Three commands list, add and delete the package lock rules held by the package manager. Listing
 * numbers the locks from 1 in the order GetLocks returns them. Deletion takes those same numbers,
 * subtracts 1 to index a freshly fetched GetLocks array, and removes the lock by its Id. Adding
 * builds a ResolvableLockInfo from either a glob or a name, relation and version triple,
 * optionally narrowed by catalog and importance, and checks relation and importance against fixed
 * lists before storing it.
 */
using System;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Utility;
using System.Collections.Generic;

namespace Novell.Talsario.Rug {
	class LockListCommand : Command {
		public LockListCommand () { }

		public override string Name {
			get { return "lock-list"; }
		}

		public override string[] Aliases {
			get { return new string[] { "ll" }; }
		}

		public override string Description {
			get { return GetString ("List package lock rules"); }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
									     typeof (IPackageManager));

			ResolvableLockInfo [] locks = packageManager.GetLocks ();

			if (locks.Length < 1) {
				Console.WriteLine (GetString ("No locks defined."));
				return;
			}

			Formatter form = new Formatter ("#", GetString ("Name"), GetString("Catalog"), GetString ("Importance"));

			int i = 0;
			foreach (ResolvableLockInfo l in locks) {
				string name;
				// The label is the glob if one is set, otherwise the dependency, otherwise
				// "(any)". A relation of "(any)" inside the dependency is printed as blank.
				if (l.Glob != null && l.Glob != string.Empty)
					name = l.Glob;
				else if (! l.Dep.Equals (DepInfo.Empty))
					name = string.Format ("{0} {1} {2}", l.Dep.Name, (l.Dep.Relation == "(any)") ? "" : l.Dep.Relation, l.Dep.Version);
				else
					name = GetString ("(any)");

				string catalog = l.CatalogName != null ? l.CatalogName : GetString ("(any)");
				// An importance of "invalid" is treated as unset and shown as "(any)".
				string importance = l.Importance != "invalid" ? l.Importance : GetString ("(any)");
				// Pre-increment numbers the rows from 1, which is the form lock-delete expects.
				form.AddRow (++i, name, catalog, importance);
			}

			Console.WriteLine (form);

		}
	}

	class LockAddCommand : PackageCommand  {
		public LockAddCommand () {}
		/// <summary>
		/// The value is resolved through Catalogs.FindCatalog, and that catalog's Name is stored in
		/// the lock.
		/// </summary>
		[Option ("Catalog to match in lock", 'c', "catalog")]
		public string catalog = null;
		[Option ("Lock against updates that are less important than 'importance' (valid are 'minor', 'feature', 'suggested', 'urgent', 'necessary')", 'i', "importance")]
		public string importance = null;

		public override string Name {
			get { return "lock-add"; }
		}

		public override string [] Aliases {
			get { return new string [] {"la"}; }
		}

		public override string Description {
			get { return GetString ("Add a package lock rule"); }
		}


		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override string Arguments {
			get { return "<name or pattern> [<relation> <version>]"; }
		}

		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
									     typeof (IPackageManager));

			// A lock needs either a name or pattern or a catalog. A catalog alone yields a lock
			// with neither glob nor dependency set.
			if (RemainingArguments.Length < 1 && catalog == null) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			ResolvableLockInfo l = new ResolvableLockInfo ();

			// Exactly three arguments make a versioned lock and exactly one makes a glob. Two, or
			// four or more, set neither, so only catalog and importance are stored.
			if (RemainingArguments.Length == 3) {
				string name = RemainingArguments [0];
				string relation = RemainingArguments [1];
				string version = RemainingArguments [2];
				// Wildcards are refused here because a versioned lock carries its name as an exact
				// dependency name.
				if (name.IndexOf ('?') >= 0 || name.IndexOf ('*') >= 0)
					Error (GetString ("Wildcards are not allowed when specifying versioned locks."));
				string [] valid_relations = {
					"=", "<", ">", "<=", ">="
				};

				// Only five relations are accepted here, fewer than the dependency search commands
				// allow.
				if (Array.IndexOf (valid_relations, relation) < 0) {
					Warning (
					string.Format("'{0}' {1}", relation, GetString ("is not a valid relation.")));
					Warning (
					string.Format(GetString ("Valid relations are: {0}"), 
						       String.Join (", ", valid_relations)));
					Exit (1);
				}

				l.Dep.Name = name;
				l.Dep.Version = version;
				l.Dep.Relation = relation;
			} else if (RemainingArguments.Length == 1) {
				l.Glob = RemainingArguments [0];
			}

			if (catalog != null) {
				l.CatalogName = Catalogs.FindCatalog (catalog).Name;
			}

			if (importance != null) {
				string [] valid_importances = {"minor", "feature", "suggested", "urgent", "necessary"};

				if (Array.IndexOf (valid_importances, importance) < 0) {
					Warning (
					string.Format("'{0}' {1}", importance, GetString ("is not a valid importance.")));
					Warning (
					string.Format(GetString ("Valid values are: {0}"), 
						       String.Join (", ", valid_importances)));
					Exit (1);
				}

				l.Importance = importance;
			}

			packageManager.AddLock (l);

			Console.WriteLine (GetString ("Lock added successfully."));
		}
	}


	class LockDeleteCommand : Command {
		public LockDeleteCommand () { }

		public override string Name {
			get { return "lock-delete"; }
		}

		public override string[] Aliases {
			get { return new string[] { "ld" }; }
		}

		public override string Description {
			get { return GetString ("Remove a package lock rule"); }
		}

		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override string Arguments {
			get { return "<lock #> ..."; }
		}

		public override void Execute ()
		{
			IPackageManager packageManager = (IPackageManager) Activate ("IPackageManager",
										     typeof (IPackageManager));


			// Locks are fetched once and removed by Id, so deleting several numbers in one call
			// does not shift the later ones. For example, "lock-delete 2 3" removes locks[1] and
			// locks[2] of this same array.
			ResolvableLockInfo [] locks = packageManager.GetLocks ();
			
			bool some_removed = false;
			foreach (string number_str in RemainingArguments) {
				int number = -1;
				try {
					// Non-numeric input throws and leaves number at -1. Input "0" also gives -1.
					// Both cases fall through to the warning.
					number = Convert.ToInt32 (number_str) - 1;
				} catch (Exception) {}

				if (number >= 0 && number < locks.Length) {
					try {
						packageManager.RemoveLock (locks[number].Id);
						Console.WriteLine (
							GetString ("Lock '{0}' removed successfully."), number_str);
						some_removed = true;
					} catch (Exception e) {
						Error (GetString ("Can not remove lock '{0}': {1}"),
						       number, e.Message);
					}
				} else {
					Warning (string.Format (GetString ("Ignoring invalid lock number '{0}'"),
								number_str));
				}
			}

			// The exit status is 1 when no lock was removed, including when no numbers were given
			// at all.
			Exit (some_removed ? 0 : 1);
		}
	}
}
