/*
 * Dependency search commands parse one argument, such as "foo >= 1.0", into a DepInfo and hand it
 * to a package-manager query that each subclass chooses. The three subclasses differ only in the
 * delegate they pass to the shared Execute. That method checks the argument count, parses the
 * argument, runs the query and prints the result. ShowDeps turns the results into a status,
 * catalog, package and version table and drops duplicate rows.
 */
using System;
using System.Collections;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
	[Hidden]
	class DepSearchCommand : PackageCommand {
		
		/// <summary>
		/// Matches the package manager's WhatConflicts, WhatProvides and WhatRequires queries, so
		/// one Execute can serve all three commands.
		/// </summary>
		protected delegate PackageAndDepInfo [] DepDelegate (DepInfo info);

		public DepSearchCommand () { }

		protected DepInfo ParseDepStr (string str)
		{
			DepInfo dep = new DepInfo ();
			// Splits on single spaces, so "foo >= 1.0" gives three fields. Two spaces in a row
			// leave an empty field, which then fails the relation check.
			string [] fields = str.Split (new char [] {' '});

			if (fields.Length > 1) {
				string [] relations = new string [] {
					 "=", "<", "<=", ">", ">=", "!=", "eq", "lt", "lte", "gt", "gte", "ne"
				};
				// Twelve relations are accepted, in both symbol and word form, such as ">=" and
				// "gte".
				if (Array.IndexOf (relations, fields [1]) < 0)
					Error (GetString ("Invalid relation"));

				// A name with a catalog prefix is accepted, but only the bare name is kept and the
				// catalog is dropped.
				if (SplitCatalogAndName (fields [0], out string catalog, out string name))
					dep.Name = name;
				else
					dep.Name = fields [0];
				// With exactly two fields there is no fields[2], and this index throws.
				dep.Version = fields [2];
				dep.Relation = fields [1];
			} else {
				if (SplitCatalogAndName (str, out string c, out string n))
					dep.Name = n;
				else
					dep.Name = str;
				// A bare name matches any version, so both version and relation become "any".
				dep.Version = "any";
				dep.Relation = "any";
			}

			return dep;
		}

		protected void Execute (DepDelegate worker)
		{
			// The whole dependency must arrive as one argument, so a versioned dependency has to
			// be quoted on the command line.
			if (RemainingArguments.Length != 1) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			DepInfo dep = ParseDepStr (RemainingArguments[0]);
			PackageAndDepInfo [] results = worker (dep);
	
			ShowDeps (dep, results, false);
		}

		protected void ShowDeps (DepInfo dep, PackageAndDepInfo [] results, bool sortByCatalog)
		{
			if (results.Length < 1) {
				Console.WriteLine (GetString ("--- No matches ---"));
				return;
			}

			Formatter form = new Formatter ("S",
							GetString ("Catalog"), 
							GetString ("Package"), 
							GetString ("Version"),
							dep.Name + " " + GetString ("Version"));

			// Column 0 holds the status flag, so index 1 sorts by catalog and index 2 sorts by
			// package name.
			if (sortByCatalog) 
				form.SortColumn = 1;
			else
				form.SortColumn = 2;

			Hashtable seen = new Hashtable ();

			foreach (PackageAndDepInfo result in results) {
				string status = "";
				if (result.Package.IsInstalled)
					status = "i";
				
				string depVersion;
				// With a null relation only the version is shown. Otherwise the text has the form
				// ">= 1.0".
				if (result.Dep.Relation != null) {
					depVersion = string.Format ("{0} {1}",
						result.Dep.Relation, result.Dep.Version);
				} else {
					depVersion = result.Dep.Version;
				}
				// Rows are deduplicated on package name, package version and dependency text. The
				// catalog is not part of the key, so the same package from two catalogs is shown
				// once, using whichever result comes first.
				string key = result.Package.Name + "||" + result.Package.Version + "||" + depVersion;
				if (seen.ContainsKey (key))
					continue;

				seen [key] = 1;

				form.AddRow (status,
					     result.Package.CatalogName, 
					     result.Package.Name, 
					     result.Package.Version, 
					     depVersion);
			}

			Console.WriteLine (form);
		}
	}


	class WhatConflictsCommand : DepSearchCommand {
		public WhatConflictsCommand () { }

		public override string Name {
			get { return "what-conflicts"; }
		}

		public override string[] Aliases {
			get { return new string[] { "wc" }; }
		}

		public override string Description {
			get { return GetString ("List packages that conflict with a given token"); }
		}

		public override string Arguments {
			get { return "<package-dep>"; }
		}
		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute () { Execute (new DepDelegate (PackageManager.WhatConflicts)); }
	}

	class WhatProvidesCommand : DepSearchCommand {
		public WhatProvidesCommand () { }

		public override string Name {
			get { return "what-provides"; }
		}

		public override string[] Aliases {
			get { return new string[] { "wp" }; }
		}

		public override string Description {
			get { return GetString ("Show which packages provide a given token"); }
		}

		public override string Arguments {
			get { return "<package-dep>"; }
		}
		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute () { Execute (new DepDelegate (PackageManager.WhatProvides)); }
	}

	class WhatRequiresCommand : DepSearchCommand {
		public WhatRequiresCommand () { }

		public override string Name {
			get { return "what-requires"; }
		}

		public override string[] Aliases {
			get { return new string[] { "wr" }; }
		}

		public override string Description {
			get { return GetString ("Show which packages require a given token"); }
		}

		public override string Arguments {
			get { return "<package-dep>"; }
		}
		public override string Category {
			get { return GetString ("Package management"); }
		}

		public override void Execute () { Execute (new DepDelegate (PackageManager.WhatRequires)); }
	}
}
