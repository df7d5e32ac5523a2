/*
 * Builds a flat query list of field, operator, value triples joined by "and" or "or", then sends
 * it to the package manager and shows the result. Search strings come first, then an optional
 * installed-state term, then an optional catalog term. The file also holds the command that prints
 * one patch's details and its dependency lists.
 */
using System;
using System.Collections;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Rug {

	class PatchSearchCommand : PatchCommand {

		public PatchSearchCommand ()
		{
		}


		public override string Name {
			get {
				return "patch-search";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "pse" };
			}
		}

		public override string Description {
			get {
				return GetString ("Search for patches matching a pattern");
			}
		}

		public override string Category {
			get {
				return GetString ("Package management");
			}
		}
		
		[Option ("Search for a match to any of the search strings", "match-any")]
		public bool matchAny;

		[Option ("Search for a match to all search strings (default)", "match-all")]
		public bool matchAll = true;

		[Option ("Matches for search strings may be partial words", "match-substrings")]
		public bool matchSubstr;

		[Option ("Matches for search strings may be whole words", "match-words")]
		public bool matchWords;

		[Option ("Search in patch descriptions, but not package names", 'd', "search-descriptions")]
		public bool searchDescriptions;

		[Option ("Show only patches that are already installed", 'i', "installed-only")]
		public bool installedOnly;

		[Option ("Show only patches that are not currently installed", 'u' , "uninstalled-only")]
		public bool uninstalledOnly;

		[Option ("Show only locked patches", "locked-only")]
		public bool lockedOnly;

		[Option ("Show only unlocked patches", "unlocked-only")]
		public bool unlockedOnly;

		[Option ("Show only the patches from the catalog you specify", 'c', "catalog")]
		public string catalog;

		[Option ("Sort by name (default)", "sort-by-name")]
		public bool sortByName = true;

		[Option ("Sort by catalog, not by name", "sort-by-catalog")]
		public bool sortByCatalog;

		public override void Execute ()
		{
			ArrayList query = new ArrayList ();
			// The -d flag switches every search string from matching the Name field to the Text
			// field.
			string field = searchDescriptions ? "Text" : "Name";
			string queryType = matchWords ? "contains_word" : "contains";
			// With arguments "kernel" and "fix" under match-any, this yields Name contains kernel
			// or Name contains fix. Without match-any the joiner is "and".
			foreach (string ss in RemainingArguments) {

				if (query.Count != 0)
					query.Add (matchAny ? "or" : "and"); 

				query.Add (field);
				query.Add (queryType);
				query.Add (ss);
			}

			// Installed-only takes precedence when both installed-state flags are set. The term is
			// always joined with "and"; it is added without a joiner when there are no search
			// strings.
			if (installedOnly) {
				if (query.Count != 0)
					query.Add ("and");
				query.Add ("IsInstalled");
				query.Add ("is");
				query.Add (true);
			} else if (uninstalledOnly) {
				if (query.Count != 0)
					query.Add ("and");
				query.Add ("IsInstalled");
				query.Add ("is");
				query.Add (false);
			}

			// add the catalog
			if (catalog != null) {
				// The catalog term uses the resolved catalog's Id, not the name the user typed.
				CatalogInfo catInfo = Catalogs.FindCatalog (catalog);

				if (query.Count != 0)
					query.Add ("and");
				query.Add ("CatalogId");
				query.Add ("is");
				query.Add (catInfo.Id);
			}

			Novell.Talsario.Taldeto.Packaging.Public.PatchInfo[] patches = PackageManager.QueryPatches (query);

			// The catalog column is shown only when no single catalog was requested.
			ShowPatches (patches, (catalog == null), 
				sortByCatalog ? SortOutput.ByCatalog : SortOutput.ByName);
		}
	} // PatchSearchCommand

	class PatchInfoCommand : PatchCommand {

		public PatchInfoCommand ()
		{
		}
		
		public override string Name {
			get {
				return "patch-info";
			}
		}

		public override string Description {
			get {
				return GetString ("Show detailed information for a patch");
			}
		}

		public override string Arguments {
			get {
				return "<patch>";
			}
		}
		
		public override string Category {
			get {
				return GetString ("Patch management");
			}
		}
		
		private static string GetBooleanString (bool b)
		{
			return (b ? GetString ("Yes") : GetString ("No"));
		}

		public override void Execute ()
		{
			// Exactly one argument is required, either a plain patch name or catalog:name.
			if (RemainingArguments.Length != 1) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			Novell.Talsario.Taldeto.Packaging.Public.PatchInfo pi = FindPatch (RemainingArguments[0]);
			if (pi == null) {
				Error ("No patch with name '{0}' was found", RemainingArguments[0]);
			}

			Console.WriteLine (GetString ("Name: ") + pi.Name);
			Console.WriteLine (GetString ("Version: ") + pi.Version);
			Console.WriteLine (GetString ("Arch: ") + pi.Arch);
			// Status is printed as its raw value here, not through GetResolvableStatus.
			Console.WriteLine (GetString ("Status: ") + pi.Status);
			Console.WriteLine (GetString ("Category: ") + pi.Category);
			Console.WriteLine (GetString ("Created On: ") + pi.CreationTime);
			Console.WriteLine (GetString ("Reboot Required: ") + GetBooleanString (pi.RebootRequired));
			Console.WriteLine (GetString ("Restart Required: ") + GetBooleanString (pi.RestartRequired));
			Console.WriteLine (GetString ("Interactive: ") + GetBooleanString (pi.IsInteractive));

			Console.WriteLine (GetString ("Summary: ") + pi.Summary);
			Console.WriteLine (GetString ("Description: ") + pi.Description);

			// emit dependency info
			Novell.Talsario.Taldeto.Packaging.Public.ResolvableDepsInfo depList = PackageManager.GetPatchDependencyInfo (pi);
			
			if (depList.Provides.Length > 0) {
				Console.WriteLine (GetString ("Provides:"));
				ShowPackageDeps (depList.Provides);
				Console.WriteLine ();
			}

			if (depList.Requires.Length > 0) {
				Console.WriteLine (GetString ("Requires:"));
				ShowPackageDeps (depList.Requires);
				Console.WriteLine ();
			}

			if (depList.Conflicts.Length > 0) {
				Console.WriteLine (GetString ("Conflicts:"));
				ShowPackageDeps (depList.Conflicts);
				Console.WriteLine ();
			}

			if (depList.Obsoletes.Length > 0) {
				Console.WriteLine (GetString ("Obsoletes:"));
				ShowPackageDeps (depList.Obsoletes);
			}
		}
	}
} // Novell.Talsario.Rug
