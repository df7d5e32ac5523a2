/*
 * Shared base for the patch, pattern and product commands: it gets the package manager on first
 * use, resolves user strings of the form catalog:name into items, and prints items as tables
 * through Formatter. The Find methods first call SplitCatalogAndName, then scan the package
 * manager's lists for an exact name match. The Show methods pass their input through
 * PackageCommand.FilterDuplicateResolvables before adding rows. The shown subclasses fetch items,
 * filter them, and hand them to ShowPatches, ShowResolvables or ShowProducts; the patch listing
 * first runs FixupPatchStatus.
 */
using System;
using Novell.Talsario.Utility;
using System.Collections;

namespace Novell.Talsario.Rug {

	// This is a hidden command inherited by all the patch-related commands
	[Hidden]
	class PatchCommand : Command {
		/// <summary>
		/// Cached package manager; stays null until the PackageManager property is first read.
		/// </summary>
		private Novell.Talsario.Taldeto.Packaging.Public.IPackageManager packageManager = null;
		
		public PatchCommand ()
		{
		}

		/// <summary>
		/// Activates the package manager by name and interface type on first access and keeps it in
		/// the field, so later calls on the same instance reuse one object.
		/// </summary>
		protected Novell.Talsario.Taldeto.Packaging.Public.IPackageManager PackageManager {
			get {
				if (packageManager == null) {
					packageManager = (Novell.Talsario.Taldeto.Packaging.Public.IPackageManager) Command.Activate ("IPackageManager", typeof (Novell.Talsario.Taldeto.Packaging.Public.IPackageManager));
				}
				return packageManager;
			}
		}

		/// <summary>
		/// Splits "catalog:name" into a resolved catalog name and a package name. Returns false
		/// with both outputs null when there is no colon or more than one. For example, "a:b:c"
		/// splits into three pieces and is rejected. On success it prints which catalog the prefix
		/// matched.
		/// </summary>
		public bool SplitCatalogAndName (string str, out String catalog, out string package)
		{
			catalog = null;
			package = null;

			if (str.IndexOf(':') < 0)
				return false;

			string[] pieces = str.Split (new char[] {':'});
			if (pieces.Length != 2)
				return false;

			// The catalog output is the resolved catalog's Name, not the text the user typed.
			Taldeto.Public.CatalogInfo info = Catalogs.FindCatalog (pieces[0]);

			catalog = info.Name;
			package = pieces[1];
			Console.WriteLine (GetString ("'{0}' matches '{1}'"), pieces[0], info.Name);
			return true;
		}

		// find the patch info corresponding to a string
		public Novell.Talsario.Taldeto.Packaging.Public.PatchInfo FindPatch(string str)
		{
			string catalogName;
			string nameWithoutCatalog;

			// Without a catalog prefix the whole string is the name and catalogName stays null,
			// which is then passed to GetPatches unchanged.
			if (! SplitCatalogAndName (str, out catalogName, out nameWithoutCatalog))
				nameWithoutCatalog = str;

			Novell.Talsario.Taldeto.Packaging.Public.PatchInfo[] pis = PackageManager.GetPatches (catalogName);

			// Exact, case-sensitive name match; the first patch found wins.
			foreach (Novell.Talsario.Taldeto.Packaging.Public.PatchInfo pi in pis)
				if (pi.Name == nameWithoutCatalog)
					return pi;

			return null;
		}

		public Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo FindPattern(string str)
		{
			string catalogName;
			string name;
			
			// Same split-then-scan lookup as FindPatch, but over patterns.
			if (! SplitCatalogAndName (str, out catalogName, out name))
				name = str;

			Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo[] patterns = PackageManager.GetPatterns (catalogName);

			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo pi in patterns) 
				if (pi.Name == name)
					return pi;

			return null;
		}


		public Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo FindProduct(string str)
		{
			string catalogName;
			string name;
			
			if (! SplitCatalogAndName (str, out catalogName, out name))
				name = str;

			// Products are fetched from every catalog and the catalog is checked per item instead
			// of being passed to the query.
			Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo[] products = PackageManager.GetProducts ();

			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo pi in products) 
				if (pi.Name == name)
					if (catalogName == null || pi.CatalogName == catalogName)
					return pi;

			return null;
		}

		/// <summary>
		/// Prints a three-column table. The status column is "i" when the item itself is installed,
		/// "v" when it is not but IsNameInstalled is true, and blank otherwise.
		/// </summary>
		public void ShowResolvables (IEnumerable resolvables)
		{
			Formatter f = new Formatter (GetString ("S"), GetString ("Name"), GetString ("Version"));

			resolvables = PackageCommand.FilterDuplicateResolvables (resolvables);

			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo res in resolvables) {
				string status = "";

				if (res.IsInstalled)
					status = "i";
				else if (res.IsNameInstalled)
					status = "v";

				f.AddRow (status, res.Name, res.Version);
			}

			Console.WriteLine (f);
		}

		/// <summary>
		/// Same as ShowResolvables with an extra Category column.
		/// </summary>
		public void ShowProducts (IEnumerable products)
		{
			Formatter f = new Formatter (GetString ("S"), GetString ("Name"), GetString ("Version"), GetString ("Category"));

			products = PackageCommand.FilterDuplicateResolvables (products);
			
			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo res in products) {
				string status = "";
				if (res.IsInstalled)
					status = "i";
				else if (res.IsNameInstalled)
					status = "v";

				f.AddRow (status, res.Name, res.Version, res.Category);
			}

			Console.WriteLine (f);
		}
		
		// convert the status integer for a package to a user-visible string.
		public static string GetResolvableStatus (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo res)
		{
			// The same Status value reads differently depending on whether the item is installed.
			// For example, Broken reads "Broken" if installed but "Needed" if not. Any status not
			// listed gives an empty string.
			if (res.IsInstalled) {
				switch (res.Status) {
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Undetermined:
					return GetString ("Installed");
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Unneeded:
					return GetString ("No longer applicable");
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Satisfied:
					return GetString ("Applied");
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Broken:
					return GetString ("Broken");
				default:
					return String.Empty;
				}
			} else {
				switch (res.Status) {
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Undetermined:
					return GetString ("Uninstalled");
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Unneeded:
					return GetString ("Not Applicable");
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Satisfied:
					return GetString ("Not needed");
				case Novell.Talsario.Taldeto.Packaging.Public.ResolvableStatus.Broken:
					return GetString ("Needed");
				default:
					return String.Empty;
				}
			}
		}

		// mark the installed patches, so we can show status more accurately.
		public ICollection FixupPatchStatus (ICollection patches)
		{
			// only build this table once for efficiency
			Hashtable table = new Hashtable ();

			// Maps "name-version-arch" to each installed patch. For example, name fix, version 2,
			// arch noarch gives the key "fix-2-noarch". If two installed patches share a key, the
			// later one overwrites the earlier.
			Novell.Talsario.Taldeto.Packaging.Public.PatchInfo [] allPatches;
			allPatches = PackageManager.GetPatches ();
			foreach (Novell.Talsario.Taldeto.Packaging.Public.PatchInfo pi in allPatches) {
				if (! pi.IsInstalled)
					continue;

				string key = String.Format ("{0}-{1}-{2}", pi.Name, pi.Version, pi.Arch);
				table[key] = pi;

			}

			// Patches in the input with a matching key are marked installed and take the installed
			// copy's Status. The input objects are changed in place and the same collection is
			// returned.
			foreach (Novell.Talsario.Taldeto.Packaging.Public.PatchInfo pi in patches) {
				string key = String.Format ("{0}-{1}-{2}", pi.Name, pi.Version, pi.Arch);
				Novell.Talsario.Taldeto.Packaging.Public.PatchInfo installedpi = table[key] as Novell.Talsario.Taldeto.Packaging.Public.PatchInfo;
				if (installedpi != null) {
					pi.IsInstalled = true;
					pi.Status = installedpi.Status;
				}
			}

			return patches;
		}

		// display all the patches in a set.  the showCatalog boolean determines whether or not the
		// catalog column is shown
		public static void ShowPatches (ICollection patches, bool showCatalog, SortOutput sort)
		{
			// An empty input prints a message instead of an empty table.
			if (patches.Count == 0) {
				Console.WriteLine (GetString ("No patches found."));
				return;
			}

			string[] headers;

			if (showCatalog) 
				headers = new string[] { GetString ("Catalog"), GetString ("Name"), GetString ("Version"), GetString ("Category"), GetString("Status") };
			else
				headers = new string[] { GetString ("Name"), GetString ("Version"), GetString ("Category"), GetString ("Status") };

			Formatter f = new Formatter (headers);

			// Name is column 1 after the catalog column and column 0 without it; without the catalog
			// column a sort by catalog sorts by name.
			if (sort == SortOutput.ByName) {
				if (showCatalog)
					f.SortColumn = 1;
				else
					f.SortColumn = 0;
			} else if (sort == SortOutput.ByCatalog) {
				if (showCatalog)
					f.SortColumn = 0;
				else
					f.SortColumn = 0;
			}

			// Duplicates are filtered after the sort column is set, so only the rows added below
			// are sorted.
			patches = PackageCommand.FilterDuplicateResolvables (patches);

			foreach (Novell.Talsario.Taldeto.Packaging.Public.PatchInfo pi in patches) {
				// Row values must follow the header order chosen above, with or without the
				// leading catalog column.
				if (showCatalog)
					f.AddRow (pi.CatalogDisplayName, pi.Name, pi.Version, pi.Category, GetResolvableStatus (pi));
				else
					f.AddRow (pi.Name, pi.Version, pi.Category, GetResolvableStatus (pi));
				
			}

			Console.WriteLine (f);
		}

		public static void ShowPatches (ICollection patches)
		{
			// Default view: catalog column shown, sorted by name.
			ShowPatches (patches, true, SortOutput.ByName);
		}

		// convert a dependency to a string suitable for showing to a user
		protected static string FormatDep (Novell.Talsario.Taldeto.Packaging.Public.DepInfo dep)
		{
			// Builds "prefix name [relation version]". For example, a package dep glibc with
			// relation ">=" and version 2.3 gives "package: glibc >= 2.3". A target not in the
			// switch gets no prefix.
			string tgt = "";
			switch (dep.Target) {
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Package:
				tgt = tgt + GetString ("package: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Script:
				tgt = tgt + GetString ("script: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Message:
				tgt = tgt + GetString ("message: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Patch:
				tgt = tgt + GetString ("patch: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Pattern:
				tgt = tgt + GetString ("pattern: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Product:
				tgt = tgt + GetString ("product: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Selection:
				tgt = tgt + GetString ("selection: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Language:
				tgt = tgt + GetString ("language: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.Atom:
				tgt = tgt + GetString ("atom: ");
				break;
			case Novell.Talsario.Taldeto.Packaging.Public.ResolvableType.SrcPackage:
				tgt = tgt + GetString ("source: "); 
				break;
			}

			tgt = tgt + dep.Name;
			// A relation of "any" drops the relation and version.
			if (dep.Relation != "any")
				tgt = tgt + " " + dep.Relation + " " + dep.Version;

			return tgt;
		}

		// display the dependencies from a package, patch, or whatever.
		public void ShowPackageDeps (Novell.Talsario.Taldeto.Packaging.Public.DepInfo[] deps)
		{
			// sort by name.
			Array.Sort (deps, new DepComparer ());
			
			foreach (Novell.Talsario.Taldeto.Packaging.Public.DepInfo dep in deps) {
				Console.WriteLine (FormatDep (dep));
			}
		}

		/// <summary>
		/// Orders DepInfo objects by Name, ignoring case. It casts its arguments, so it only
		/// accepts DepInfo items.
		/// </summary>
		protected class DepComparer : IComparer {
			
			public DepComparer ()
			{
			}
			
			public int Compare (object a, object b)
			{
				Novell.Talsario.Taldeto.Packaging.Public.DepInfo depA;
				Novell.Talsario.Taldeto.Packaging.Public.DepInfo depB;
				 
				depA = (Novell.Talsario.Taldeto.Packaging.Public.DepInfo) a;
				depB = (Novell.Talsario.Taldeto.Packaging.Public.DepInfo) b;

				return String.Compare (depA.Name, depB.Name, true);
			} 
		}




	} // PatchCommand

} //Novell.Talsario.Rug
