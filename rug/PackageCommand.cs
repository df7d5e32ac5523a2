/*
 * Resolves package arguments into PackageInfo arrays and prints package tables and dependency
 * lists. Every package query goes through the PackageManager property, which activates one shared
 * package manager on first use and caches it in packageManager. The FindPackage overloads chain
 * down to the four-argument form, which defaults allowSystem and allowUnassociated to true. That
 * form tries a local file first, then installed packages merged with catalog results. ShowPackages
 * removes duplicate entries with FilterDuplicateResolvables before it builds its table.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug
{
    [Hidden]
    internal class PackageCommand : Command
    {
        /// <summary>
        /// Null until the PackageManager property is first read; members go through that property
        /// rather than reading this field.
        /// </summary>
        private IPackageManager packageManager;

        public PackageCommand() : base()
        {
        }

        /// <summary>
        /// The package manager is activated on first use and reused for the rest of the command.
        /// </summary>
        protected IPackageManager PackageManager {
            get {
                if (packageManager == null)
                    packageManager = (IPackageManager)
                                     Activate("IPackageManager",
                                              typeof(IPackageManager));

                return packageManager;
            }
        }
        
        /// <summary>
        /// Returns true only for exactly one ':' as in "cat:pkg"; "a:b:c" gives false. On success
        /// catalog holds the catalog's Name found by lookup, not the text typed.
        /// </summary>
        public bool SplitCatalogAndName (string str,
                                         out string catalog,
                                         out string package)
        {
            // Both outs are set to null first, so every false return leaves them null.
            catalog = null;
            package = null;
    	
            // Text with no ':', such as "pkg", returns false before any catalog lookup.
            if (str.IndexOf (':') < 0)
	            return false;

            string[] split = str.Split (':');
            // "cat:" still splits into two parts and succeeds with package set to "".
            if (split.Length != 2)
	            return false;
	
            CatalogInfo catalogInfo = Catalogs.FindCatalog (split[0]);
            catalog = catalogInfo.Name;
            package = split[1];
            
            // Prints the matched catalog's Name next to the name from Catalogs.GetCatalogName.
            Console.WriteLine (Command.GetString ("'{0}' matches '{1}'"),
                               catalog, Catalogs.GetCatalogName (catalogInfo));
    	
            return true;
        }
        
        /// <summary>
        /// A file the package manager does not recognise yields an empty array, except names ending
        /// in ".rpm", which throw so a mistyped path is reported.
        /// </summary>
        public PackageInfo[] FindLocalPackage(string filename)
        {
            // The path is resolved against the current directory first, so a relative argument
            // like "foo.rpm" is queried by its full path.
            PackageInfo pkg = PackageManager.QueryFile(Path.GetFullPath(filename));
            if (pkg == null) {
                // EndsWith is case-sensitive here, so an unrecognised "FOO.RPM" returns an empty
                // array instead of throwing.
                if (filename.EndsWith(".rpm"))
                    throw new ZenException(String.Format(Command.GetString("No such file or directory '{0}'."), filename), new object [0]);
                else
                    return new PackageInfo[0];
            }
	    
            return new PackageInfo[] { pkg }; 
        }
        
        public PackageInfo[] FindRemotePackage (string uri)
        {
        	return new PackageInfo[0];
        }
        
        public PackageInfo[] FindPackageInCatalog(string catalog, string package)
        {
            CatalogInfo catalogInfo = Catalogs.FindCatalog(catalog);
            // Query terms are a flat list of field, operator, value triples joined by "and"; this
            // one keeps only packages that are not installed and belong to the found catalog's Id.
            PackageInfo[] infos = PackageManager.Query (
                                        "Name", "is", package, "and",
            						                    "IsInstalled", "is", false, "and",
            						                    "CatalogId", "is", catalogInfo.Id);
            // An empty match throws rather than returning an empty array.
            if (infos.Length < 1)
                throw new ZenException(String.Format("Unable to find package '{0}'", package), new object [0]);
            return infos;
        }
        
        public PackageInfo[] FindPackageOnSystem (string package)
        {
            // Only installed copies match, whatever catalog they came from.
            return PackageManager.Query ("Name", "is", package, "and",
                                         "IsInstalled", "is", true);
        }

        public PackageInfo[] FindLatestPackage (string package,
                                                bool allowUnsubbed,
                                                bool quiet)
        {
            // Built as an ArrayList in the same triple form as the other queries, so the
            // subscription clause can be appended only when it is needed.
            ArrayList query = new ArrayList ();
            query.Add ("Name");
            query.Add ("is");
            query.Add (package);
            query.Add ("and");
            query.Add ("IsInstalled");
            query.Add ("is");
            query.Add (false);
            // Unless unsubscribed catalogs are allowed, a further clause keeps only packages that
            // are subscribed.
            if (! allowUnsubbed) {
              query.Add ("and");
              query.Add ("IsSubscribed");
              query.Add ("is");
              query.Add (true);
            }
     
            PackageInfo[] infos = PackageManager.Query (query);
            // With quiet set an empty result returns an empty array; otherwise Error exits the
            // process here.
            if (infos.Length < 1 && ! quiet) {
                if (allowUnsubbed)
                    Command.Error(Command.GetString("Unable to find package '{0}'"), package);
                else
                    Command.Error(Command.GetString("Unable to find package '{0}' in any subscribed catalog"), package);
            }
		
            // Find the latest version of each package
            Hashtable seen = new Hashtable ();
            ArrayList pkgs = new ArrayList ();
            // The query can return several versions of one name. A name is marked seen only after
            // a non-null latest, so when GetLatestVersion returns null, later entries with that
            // name call it again.
            foreach (PackageInfo  info in infos) {
                if (! seen.Contains (info.Name)) {
                    PackageInfo latest = GetLatestVersion (info.Name, allowUnsubbed, quiet);
                    if (latest != null) {
                        pkgs.Add (latest);
                        seen [info.Name] = 1;
                    }
                }
            }
            
            // Names come out in the order they first appear in the query result.
            return (PackageInfo[]) pkgs.ToArray (typeof (PackageInfo));
        }

        public PackageInfo GetLatestVersion (string package,
                                             bool allowUnsubbed,
                                             bool quiet)
        {
            PackageInfo info = null;
            string error = null;
            try {
              // The second argument is inverted, so true asks for subscribed catalogs only.
              info = PackageManager.GetLatestVersion (package, ! allowUnsubbed);
            } catch (ZenException e) {
              error = e.Message;
            }
            // A ZenException message takes precedence and exits through Error; the warnings are
            // reached only when there was no exception.
            if (info == null && ! quiet) {
                if (error != null)
                    Command.Error (error);
                if (allowUnsubbed)
                    Command.Warning (Command.GetString ("There is no newer version of package '{0}'"), package);
                else
                    Command.Warning (Command.GetString ("There is no newer version of package '{0}' in any subscribed catalog"), package);
            }
            return info;
        }
        
        public PackageInfo[] FindPackage(string package, bool allowUnsubbed)
        {
	        // Defaults allowSystem to true.
	        return FindPackage (package, allowUnsubbed, true);
        }

        public PackageInfo[] FindPackage (string package,
                                          bool allowUnsubbed,
                                          bool allowSystem)
        {
	        // Defaults allowUnassociated to true.
	        return FindPackage (package, allowUnsubbed, allowSystem, true);
        }

        /// <summary>
        /// Lookup order is local file, remote, then installed and catalog packages. Catalog results
        /// are looked up quietly once an installed package was found, so missing updates do not
        /// stop the command.
        /// </summary>
        public PackageInfo[] FindPackage (string package,
					                              bool allowUnsubbed,
					                              bool allowSystem,
					                              bool allowUnassociated)
        {
        	PackageInfo[] pkgs;
        	
        	// Try to find it locally
        	if (allowUnassociated) {
        		// An unrecognised argument ending in ".rpm" throws here, before installed packages
        		// or catalogs are searched.
        		pkgs = FindLocalPackage (package);
        		if (pkgs.Length > 0)
        			return pkgs;
        			
        		pkgs = FindRemotePackage (package);
        		if (pkgs.Length > 0)
        			return pkgs;
        	}
        	
            // Reset so that, when allowSystem is false, pkgs stays empty and the catalog results
            // are returned directly.
            pkgs = new PackageInfo[0];
            bool foundSystemPackage = false;
            
            if (allowSystem)
                pkgs = FindPackageOnSystem(package);
            if (pkgs.Length > 0)
              foundSystemPackage = true;
            
            // quiet follows foundSystemPackage. Example: with "foo" installed and no newer catalog
            // version, no error is raised and only the installed entry is returned.
            PackageInfo[] pkgsInSub = FindLatestPackage(package, allowUnsubbed, foundSystemPackage);
            if (pkgs.Length < 1) 
              return pkgsInSub;

	    // Installed packages win over catalog ones with the same name; catalog versions are added
	    // only for names not installed, and each such choice is printed. The result order follows
	    // the hash table, not the input.
	    Hashtable handled = new Hashtable ();
	    // Keyed by name, so when two installed versions share a name only the last one iterated
	    // stays.
	    foreach (PackageInfo info in pkgs)
	      handled [info.Name] = info;
	    
	    foreach (PackageInfo info in pkgsInSub) {
	      if (! handled.ContainsKey (info.Name)) {
            Console.WriteLine (Command.GetString("Using {0} {1} from the '{2}' catalog"),
                                 info.Name, info.Version, info.CatalogName);
            handled [info.Name] = info;
          }
        }
        
        // The array is sized to the number of distinct names collected in handled.
        PackageInfo[] arr = new PackageInfo [handled.Values.Count];
        handled.Values.CopyTo (arr, 0);
        
        return arr;
        }

        public ResolvableInfo[] FindResolvables(string type,
                                                IList query)
        {
            ResolvableInfo[] returnValue = null;

            // The type string picks one of four query methods; for any other type returnValue
            // stays null after Command.Error.
            switch(type) {
              case "package":
                returnValue = PackageManager.Query(query);
                break;
              case "patch":
                returnValue = PackageManager.QueryPatches(query);
                break;
              case "pattern":
                returnValue = PackageManager.QueryPatterns(query);
                break;
              case "product":
                returnValue = PackageManager.QueryProducts(query);
                break;
              default:
                Command.Error("Invalid resolvable type '{0}'", type);
                break;
            }

            return returnValue;
        }

        public ResolvableInfo[] FindLatestResolvables(string type,
                                                      IList query)
        {
            ResolvableInfo[] returnValue = null;

            // Same dispatch as FindResolvables, but each branch calls the QueryLatest variant.
            switch(type) {
              case "package":
                returnValue = PackageManager.QueryLatest(query);
                break;
              case "patch":
                returnValue = PackageManager.QueryLatestPatches(query);
                break;
              case "pattern":
                returnValue = PackageManager.QueryLatestPatterns(query);
                break;
              case "product":
                returnValue = PackageManager.QueryLatestProducts(query);
                break;
              default:
                Command.Error("Invalid resolvable type '{0}'", type);
                break;
            }

            return returnValue;
        }

        public void ShowPackages(ICollection packages)
        {
            // Shows both the Catalog and Bundle columns, sorted by name.
            ShowPackages(packages, true, true, SortOutput.ByName);
        }

        public static string FormatVersion(string version)
        {
          // Only versions containing "snap" after the first character are rewritten. Example:
          // "1.0snap200601021530" becomes "2006-01-02, 15:30" from the last twelve digits.
          if (version.IndexOf ("snap") < 1)
            return version;

          // The greedy ".*" makes the match land on the last twelve consecutive digits, not
          // necessarily ones that directly follow "snap".
          Regex regex = new Regex (".*(\\d\\d\\d\\d)(\\d\\d)(\\d\\d)(\\d\\d)(\\d\\d)");
          Match match = regex.Match (version);
          if (match.Success) {
            GroupCollection groups = match.Groups;
            return String.Format ("{0}-{1}-{2}, {3}:{4}", groups[1], groups[2], groups[3], groups[4], groups[5]);
          }

          // Reached when "snap" is present but there is no run of twelve digits; for example,
          // "1.0snap2006" is returned unchanged.
          return version;
        }

        /// <summary>
        /// Joins bundle names with ", ", preferring DisplayName when it is set and listing each
        /// bundle Name once.
        /// </summary>
        private string MakeBundleField (BundleInfo[] bundles)
        {
	    bool first = true;
	    Hashtable already = new Hashtable ();
	    System.Text.StringBuilder builder = new System.Text.StringBuilder ();
            foreach (BundleInfo bundle in bundles) {
              // Keyed by Name, so two bundles that share a Name but have different DisplayNames
              // show only the first one's text.
              if (! already.ContainsKey (bundle.Name)) {
	        if (! first)
	          builder.Append (", ");
	        if (bundle.DisplayName != null && bundle.DisplayName != "")
                  builder.Append (bundle.DisplayName);
                else
	          builder.Append (bundle.Name);
              }
              first = false;
              already [bundle.Name] = 1;
            }

	    // An empty bundles array gives an empty string.
	    return builder.ToString ();
        }

        public void ShowPackages(ICollection packages,
                                 bool showCatalog,
                                 bool showBundle,
                                 SortOutput sort)
        {
            // The empty check runs on the collection as passed in, before duplicates are filtered.
            if (packages.Count == 0) {
                Console.WriteLine (Command.GetString ("No packages found."));
                return;
            }

            string[] coreHeaders = new string [] {
	      Command.GetString ("S"),
	      Command.GetString ("Name"),
	      Command.GetString ("Version"),
	      Command.GetString ("Arch")
            };

            // Bundle is inserted at 1 before Catalog, so the final order is S, Catalog, Bundle,
            // Name, Version, Arch, and each row below builds its columns the same way.
            ArrayList headerList = new ArrayList (coreHeaders);
            if (showBundle)
              headerList.Insert (1, GetString ("Bundle"));
            if (showCatalog)
              headerList.Insert (1, GetString ("Catalog"));

            string[] headers = (string[]) headerList.ToArray (typeof (string));

            Formatter f = null;
            // headers holds 4, 5 or 6 entries depending on the two flags, and each branch passes
            // exactly that many.
            if (headers.Length == 4)
              f = new Formatter (new string[] { headers[0], headers[1], headers[2], headers[3] });
            else if (headers.Length == 5)
              f = new Formatter (new string[] { headers[0], headers[1], headers[2], headers[3], headers[4] });
            else
              f = new Formatter (new string[] { headers[0], headers[1], headers[2], headers[3], headers[4], headers[5] });

            // The name column sits after the optional columns: 1 plus one each for Catalog and
            // Bundle, e.g. 3 when both are shown.
            if (sort == SortOutput.ByName) {
	      int sortColumn = 1;
              if (showCatalog)
                sortColumn += 1;
              if (showBundle)
                sortColumn += 1;
              f.SortColumn = sortColumn;
            } else {
              f.SortColumn = 1; // name
            }

	    // After filtering, rows are added in hash-table order; the Formatter's SortColumn sets the
	    // printed order.
	    packages = FilterDuplicateResolvables (packages);

            foreach (PackageInfo pkg in packages) {
	      string s = "";
              // "i" marks an installed package, "v" a package whose name is installed in another
              // version.
              if (pkg.IsInstalled)
                s = "i";
	      else if (pkg.IsNameInstalled)
	        s = "v";

              // CatalogDisplayName replaces CatalogName only when it is non-empty.
              string display = pkg.CatalogName;
              if (pkg.CatalogDisplayName != null && pkg.CatalogDisplayName != "")
                display = pkg.CatalogDisplayName;

              // The version goes through FormatVersion, so snapshot versions show as a date and
              // time.
              string[] row = new string[] { s, pkg.Name, FormatVersion (pkg.Version), pkg.Arch };
              ArrayList rowList = new ArrayList (row);
              if (showBundle) {
                // A package with no bundle list still gets an empty cell, which keeps the row
                // aligned with the Bundle header.
                if (pkg.Bundles == null)
                  rowList.Insert (1, String.Empty);
                else
                  rowList.Insert (1, MakeBundleField (pkg.Bundles));
              }
              if (showCatalog)
                rowList.Insert (1, display);
              string[] thisrow = (string[]) rowList.ToArray (typeof (string));

              f.AddRow(thisrow);
            }
            Console.WriteLine(f);
        }

        public static ICollection FilterDuplicateResolvables (IEnumerable resolvables)
        {
		ArrayList installed = new ArrayList ();
		Hashtable nondupes = new Hashtable ();

		string dupeKey;
		foreach (ResolvableInfo info in resolvables) {
			// Entries from the "@system" catalog are held back until every catalog entry has been
			// keyed.
			if (info.CatalogId == "@system") {
				installed.Add (info);
				continue;
			}
			// The key is name, version and arch, such as "foo-1.0-i586". A later catalog entry
			// with the same key replaces the earlier one.
			dupeKey = String.Format ("{0}-{1}-{2}", info.Name, info.Version, info.Arch);
			nondupes [dupeKey] = info;
		}

		foreach (ResolvableInfo info in installed) {
			string key = String.Format ("{0}-{1}-{2}", info.Name, info.Version, info.Arch);
			// An installed entry is added only when no catalog entry has the same key. For
			// example, foo-1.0-i586 present both in a catalog and in "@system" keeps the catalog
			// entry.
			if (nondupes [key] == null)
				nondupes [key] = info;
		}
		// The returned values come in hash-table order, not input order.
		return nondupes.Values;
        }

        protected static string FormatDep(DepInfo dep)
        {
            string s = dep.Name;
            // A relation of "any" prints the name alone; otherwise, for example, name "glibc",
            // relation ">=" and version "2.3" give "glibc >= 2.3".
            if (dep.Relation != "any")
                s += " " + dep.Relation + " " + dep.Version;
            return s;
        }
        
        public void ShowPackageDeps(DepInfo[] deps)
    		{
    		
    			// Sorts the caller's array in place, by name ignoring case.
    			Array.Sort(deps, new DepComparer());
    			
    			foreach (DepInfo info in deps) {
    				Console.WriteLine(FormatDep(info));
    			}
    		}

        protected class DepComparer : IComparer
        {
            public int Compare(object a, object b)
            {
                DepInfo a1 = (DepInfo) a;
                DepInfo b1 = (DepInfo) b;
                
                // The true argument makes String.Compare ignore case, so "Foo" and "foo" sort as
                // equal.
                return String.Compare(a1.Name, b1.Name, true);
            }
        }
    }
}
