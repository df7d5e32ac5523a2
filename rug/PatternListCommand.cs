/*
 * Lists patterns from the named catalogs, or from all catalogs when none resolve, optionally
 * filtered by installed state. Its second command prints one pattern found by name or
 * catalog:name. Both reuse the lookup and table helpers from PatchCommand.
 */
using System;
using System.Collections;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;


namespace Novell.Talsario.Rug {
	
	class PatternListCommand : PatchCommand {

		public PatternListCommand ()
		{
		}


		public override string Name {
			get {
				return "patterns";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "pt" };
			}
		}

		public override string Description {
			get {
				return GetString ("Show the patterns in a given catalog");
			}
		}

		public override string Arguments {
			get {
				return "[catalog] [catalog] ...";
			}
		}

		public override string Category {
			get {
				return GetString ("Pattern management");
			}
		}

		[Option ("Show only installed patterns", 'i', "installed-only")]
		public bool installedOnly;

		[Option ("Show only uninstalled patterns", 'u', "uninstalled-only")]
		public bool uninstalledOnly;
	

		public override void Execute ()
		{
			//Parse out the catalogs from the extra args
			// Do the query
			// Assemble the output
			ArrayList catalogs = new ArrayList ();
			ArrayList patterns = new ArrayList ();

			// Was a catalog specified?
			if (RemainingArguments.Length > 0) {
				foreach (string s in RemainingArguments) {
					CatalogInfo catalog = Catalogs.FindCatalog (s, false);
					// Names that do not resolve are dropped; FindCatalog returns CatalogInfo.Empty
					// for them.
					if(!catalog.Equals (CatalogInfo.Empty)) 
						catalogs.Add (catalog);
				}
			}

			// Each catalog is queried on its own and the results are appended. A pattern found in
			// several catalogs can appear more than once until ShowResolvables filters duplicates.
			if(catalogs.Count > 0) {
				foreach(CatalogInfo c in catalogs)
					patterns.AddRange (PackageManager.GetPatterns (c.Id));
			} else {
				patterns.AddRange (PackageManager.GetPatterns ());
			}

			// Should we filter out ones that are/aren't installed?
			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo res in ((ArrayList)patterns.Clone ())) {
				if (installedOnly && !res.IsInstalled)
					patterns.Remove (res);
				else if (uninstalledOnly && res.IsInstalled)
					patterns.Remove (res);
			}
			
			
			// No patch status fixup is applied here, unlike the patch listing.
			ShowResolvables (patterns);
		}
	} //PatternListCommand


	class PatternInfoCommand : PatchCommand {

		public PatternInfoCommand ()
		{
		}


		public override string Name {
			get {
				return "pattern-info";
			}
		}

		public override string Description {
			get {
				return GetString ("Show detailed information for a pattern");
			}
		}

		public override string Arguments {
			get {
				return "<pattern>";
			}
		}
		
		public override string Category {
			get {
				return GetString ("Pattern management");
			}
		}

		public override void Execute ()
		{
			if (RemainingArguments.Length != 1) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			// Lookup is by exact pattern name, optionally prefixed with "catalog:".
			Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo pi = FindPattern (RemainingArguments[0]);
			if (pi == null) {
				Error ("No pattern with name '{0}' was found", RemainingArguments[0]);
			}

			Console.WriteLine ("Name: " + pi.Name);
			Console.WriteLine ("Version: " + pi.Version);
			Console.WriteLine ("Arch: " + pi.Arch);
			// Only the Yes or No value goes through GetString; the labels are printed as literal
			// text.
			Console.WriteLine ("Installed: " + 
				(pi.IsInstalled ? GetString ("Yes") : GetString ("No")));
			Console.WriteLine ("Summary: " + pi.Summary);
			Console.WriteLine ("Description: " + pi.Description);
		}
	}
} //Novell.Talsario.Rug
