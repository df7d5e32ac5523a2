/*
 * Lists patches from the catalogs named on the command line, or from all catalogs when none
 * resolve, optionally keeping only installed or only uninstalled ones. Patch status is corrected
 * through FixupPatchStatus before filtering and display.
 */
using System;
using System.Collections;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;


namespace Novell.Talsario.Rug {
	
	class PatchListCommand : PatchCommand {

		public PatchListCommand ()
		{
		}


		public override string Name {
			get {
				return "patches";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "pch" };
			}
		}

		public override string Description {
			get {
				return GetString ("Show the patches in a given catalog");
			}
		}

		public override string Arguments {
			get {
				return "[catalog] [catalog] ...";
			}
		}

		public override string Category {
			get {
				return GetString ("Patch management");
			}
		}

		[Option ("Show only installed patches", 'i', "installed-only")]
		public bool installedOnly;

		[Option ("Show only uninstalled patches", 'u', "uninstalled-only")]
		public bool uninstalledOnly;

		public override void Execute ()
		{
			//Parse out the catalogs from the extra args
			// Do the query
			// Assemble the output
			ArrayList catalogs = new ArrayList ();
			ArrayList patches = new ArrayList ();

			// Was a catalog specified?
			if (RemainingArguments.Length > 0) {
				foreach (string s in RemainingArguments) {
					// Unknown catalog names are skipped silently; FindCatalog returns
					// CatalogInfo.Empty for them.
					CatalogInfo catalog = Catalogs.FindCatalog (s, false);
					if(!catalog.Equals (CatalogInfo.Empty)) 
						catalogs.Add (catalog);
				}
			}

			if(catalogs.Count > 0) {
				foreach(CatalogInfo c in catalogs)
					patches.AddRange (FixupPatchStatus (PackageManager.GetPatches (c.Id)));
			} else {
				// No argument resolved, so all patches are fetched.
				patches.AddRange (FixupPatchStatus (PackageManager.GetPatches ()));
			}

			// Iterates a clone because removing from an ArrayList while enumerating it throws. If
			// both flags are set, every item is removed: installed ones by the second test and the
			// rest by the first.
			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo res in ((ArrayList)patches.Clone ())) {
				if (installedOnly && !res.IsInstalled)
					patches.Remove (res);
				else if (uninstalledOnly && res.IsInstalled)
					patches.Remove (res);
			}
			
			PatchCommand.ShowPatches (patches);
		}
	} //PatchListCommand

} //Novell.Talsario.Rug
