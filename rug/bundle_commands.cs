using System;
using System.Collections;

using Mono.Unix;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Rug {

	/// <summary>
	/// This the bundle list command.
	/// List all the bundles registered in the catalogs given as arguments,
	/// or if no catalog is given all registered bundles.
	/// </summary>
	internal class BundleListCommand : Command {
		public override string Name {
			get { return "bundle-list"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bl" }; }
		}


		public override string Description {
			get { return GetString("List the available bundles"); }
		}

		public override string Category {
			get { return GetString("Bundle management"); }
		}
		
		public override string Arguments {
			get { return "[<catalog> <catalog> ...]"; }
		}
		
		[Option ("Show only installed bundles", 'i', "installed-only")]
		public bool installedOnly;
		
		[Option ("Show only uninstalled bundles", 'u', "uninstalled-only")]
		public bool uninstalledOnly;
		
		[Option ("Show only incomplete bundles", 'c', "incomplete-only")]
		public bool incompleteOnly;
		
		/// <summary>
		/// Status letters for the S column: "i" when the bundle is installed, "v" when only its id
		/// is installed, "*" when incomplete, empty otherwise. Checks run in that order, so an
		/// installed incomplete bundle shows "i".
		/// </summary>
		public static string GetStatus(BundleInfo bundle) {
			if (bundle.IsInstalled)
				return "i";
			else if (bundle.IsIdInstalled)
				return "v";
            else if (bundle.Status == BundleStatus.Incomplete)
                return "*";
			return "";
		}
		
		public override void Execute() {
			IBundleManager manager = (IBundleManager) Activate("IBundleManager", typeof(IBundleManager));

			// The installed-only view drops the status and catalog columns, since every row comes
			// from the system catalog and is installed.
			Formatter formatter;
			if (installedOnly)
				formatter = new Formatter(GetString("Name"), GetString("Version"), GetString("Type"));
			else
				formatter = new Formatter("S", GetString("Catalog"), GetString("Name"), GetString("Version"), GetString("Type"));

			// Figure out which catalogs we are going to lookin
			ArrayList catalogs = new ArrayList();
			// Installed-only lists only the system catalog and ignores any catalog arguments.
			if (installedOnly)
				catalogs.Add(manager.SystemCatalog);
			else {
				// if there are no remaining arguments, print out all bundles
				if (RemainingArguments.Length == 0)
					catalogs.AddRange(Catalogs.GetCatalogs());
				else {
					// otherwise only print out the selected catalog bundles
					foreach (string catalog_name in RemainingArguments) {
						// FindCatalog is called with isFatal set, so an unknown catalog name stops
						// the command instead of adding an empty entry.
						CatalogInfo catalog = Catalogs.FindCatalog(catalog_name);
						catalogs.Add(catalog);
					}
				}
			}
			
			foreach (CatalogInfo catalog in catalogs) {
				string catalog_name = Catalogs.GetCatalogName(catalog);

				foreach (BundleInfo bundle in manager.GetPublicBundles(catalog)) {
					// The filters are independent, so combining installed-only with
					// uninstalled-only yields no rows.
					if (installedOnly && !bundle.IsInstalled)
						continue;
					if (uninstalledOnly && bundle.IsInstalled)
						continue;
                    if (incompleteOnly && bundle.Status != BundleStatus.Incomplete)
                        continue;

					// Falls back to the internal name when the display name is null or empty.
					string display_name = bundle.Name;
					if (bundle.DisplayName != null && bundle.DisplayName != "")
						display_name = bundle.DisplayName;

					if (installedOnly)
						formatter.AddRow(display_name, bundle.Version, bundle.Type);
					else
						formatter.AddRow(GetStatus(bundle), catalog_name, display_name, bundle.Version, bundle.Type);
				}
			}
			
			// An empty formatter prints a message instead of bare column headers.
			if (formatter.Count > 0) Console.WriteLine(formatter);
			else Console.WriteLine(GetString("--- No bundles found ---"));
		}
		
	}

	/// <summary>
	/// Shared option handling and transaction flow for install, remove and upgrade; hidden so it is
	/// not offered as a command itself.
	/// </summary>
	[Hidden]
	internal class BundleTransactionCommand : Command {
		
		[Option ("No confirmation", 'y', "no-confirmation")]
		public bool noconfirm = false;

		[Option ("Only prepare bundles", 'p', "prepare-only")]
		public bool prepareOnly = false;

		[Option ("Freshen children", 'f', "freshen")]
		public bool freshen = false;

		[Option ("Allow conflicting packages to be removed", 'r', "allow-removals")]
		public bool allowRemoval = false;

		[Option ("Do a dryrun", 'N', "dryrun")]
		public bool dryrun = false;

		public override string Category {
			get { return GetString("Bundle management"); }
		}
		
		/// <summary>
		/// Accepts "bundle" or "catalog:bundle" and returns every bundle whose name or display name
		/// matches and whose installed state equals the given flag. Never returns an empty array;
		/// no match throws.
		/// </summary>
		public BundleInfo[] FindBundles(IBundleManager manager, string name, bool installed) {
			
			string bundle;
			string catalog_name = null;
			
			if (name.IndexOf(':') < 0) {
				bundle = name;
			} else {
				// Only the first two fields are used, so "a:b:c" looks for bundle "b" in catalog
				// "a".
				string[] split = name.Split(':');
				catalog_name = split[0];
				bundle = split[1];
			}
			
			// Flat query list of field, operator, value triples joined by "and" and "or"; for
			// "foo" it reads IsInstalled is false and Name is foo or DisplayName is foo. The
			// installed term comes first: the daemon's query drops a bundle at the first failing
			// term that is followed by "and".
			ArrayList bundle_query = new ArrayList ();
			bundle_query.Add ("IsInstalled");
			bundle_query.Add ("is");
			bundle_query.Add (installed);
			bundle_query.Add ("and");
			bundle_query.Add ("Name");
			bundle_query.Add ("is");
			bundle_query.Add (bundle);
			bundle_query.Add ("or");
			bundle_query.Add ("DisplayName");
			bundle_query.Add ("is");
			bundle_query.Add (bundle);

			// The daemon's bundle query has no catalog field, so the results are filtered by
			// catalog here; an unknown catalog name stops inside FindCatalog before the query runs.
			string catalog_id = null;
			if (catalog_name != null)
				catalog_id = Catalogs.FindCatalog(catalog_name).Id;

			BundleInfo[] results = manager.Query (bundle_query);
			// Copies the results in the named catalog, or all of them, into a fresh array.
			ArrayList bundles = new ArrayList ();
			foreach (BundleInfo b in results) {
				if (catalog_id == null || Array.Exists (b.Catalogs, c => c.Id == catalog_id))
					bundles.Add (b);
			}
			if (bundles.Count > 0)
				return (BundleInfo[]) bundles.ToArray (typeof (BundleInfo));

			if (catalog_name != null)
				throw new ZenException(String.Format(GetString("Couldn't find bundle matching '{0}' in catalog '{1}'"), bundle, catalog_name), new object[0]);
			else
				throw new ZenException(String.Format(GetString("Couldn't find bundle matching '{0}'"), bundle), new object[0]);
		}
		
		/// <summary>
		/// Resolves dependencies, shows the plan, asks for confirmation and each license, then
		/// prepares and, unless prepare-only, commits. Any refusal or failure stops before the
		/// commit.
		/// </summary>
		public void Transact(IBundleManager manager, BundleInfo[] installs, BundleInfo[] removals) {
			if (installs.Length == 0 && removals.Length == 0) {
				Command.Error(GetString("No operations specified"));
			}
			
			// The resolver may add or remove bundles beyond those requested, so the lists shown
			// and committed come from its result, not the arguments.
			ResolverInfo ri = manager.Resolve(installs, removals);
			
			if (ri.Installs.Length > 0) {
				Console.WriteLine(GetString("The following bundles will be installed:"));
				foreach (BundleInfo bundle in ri.Installs) {
					Console.WriteLine ("\t{0}", bundle);
				}
				Console.WriteLine ("");
			}
			
			if (ri.Removals.Length > 0) {
				Console.WriteLine(GetString("The following bundles will be removed:"));
				foreach (BundleInfo bundle in ri.Removals) {
					Console.WriteLine ("\t{0}", bundle);
				}
				Console.WriteLine ("");
			}
			
			// The affirmative answer is localized, and the reply is lowercased before comparing,
			// so only the translated "y" in any case proceeds; anything else, including an empty
			// line, cancels.
			string affirmative = GetString("y");

			// With -y the transaction prompt is skipped, but license prompts below still run.
			if (!noconfirm) {
				Console.Write(GetString("Proceed with transaction? ({0}/N) "), affirmative);
				if (Console.ReadLine().ToLower() != affirmative) {
					Command.Error(GetString("Transaction Cancelled."));
				}
			}
			// each install can have an array of string licenses
			if (ri.Installs.Length > 0) {      // It is possible that we aren't installing anything
				foreach (BundleInfo bundle in ri.Installs) {
					if (bundle.Licenses == null || bundle.Licenses.Length == 0) {
						continue;
					}
					
					Console.WriteLine(GetString("Licenses for '{0}'"), bundle);
					
					// Each license of each bundle must be accepted separately; one refusal cancels
					// the whole transaction.
					foreach (string license in bundle.Licenses) {
						Console.WriteLine (license);
						Console.WriteLine ();

						Console.Write(GetString("Do you agree to the above license? ({0}/N): "), affirmative);
						string response = Console.ReadLine ();
						
						if (response.ToLower () != affirmative) {
							Command.Error(GetString("License rejected, transaction cancelled."));
						}
					}
				}
			}

			// Flags are built once and passed to both prepare and commit, so a dry run also covers
			// the prepare step.
			BundleTransactionFlags flags = 0;
			
			if (freshen) {
				flags |= BundleTransactionFlags.Freshen;
			}
			
			if (dryrun) {
				flags |= BundleTransactionFlags.DryRun;
			}
			
			if (allowRemoval) {
				flags |= BundleTransactionFlags.Removals;
			}
			
			// Only the installs are prepared; removals need nothing fetched ahead of time.
			IProgress progress = manager.Prepare(ri.Installs, flags);
			ProgressStatus status = ProgressRenderer.Render (progress);

			if (status != ProgressStatus.Succeeded) {
				throw new ZenException(GetString("Could not prepare bundles: {0}"), progress.Message);
			}
			
			if (prepareOnly) {
				Console.WriteLine("Successfully prepared bundles");
				return;
			}
			
			progress = manager.Transact(ri.Installs, ri.Removals, flags);
			status = ProgressRenderer.Render (progress);
			
			if (status != ProgressStatus.Succeeded) {
				throw new ZenException(GetString("Could not install bundles: {0}"), progress.Message);
			}
			
			// The message differs so a dry run is not mistaken for a real change.
			if (dryrun) {
				Console.WriteLine(GetString("Bundle dry run transaction was successful"));
			} else {
				Console.WriteLine(GetString("Bundle transaction was successful"));
			}
		}
		
		public void Transact(string[] installs, string[] removals) {
			IBundleManager manager = (IBundleManager) Activate("IBundleManager", typeof(IBundleManager));
			
			Transact(manager, installs, removals);
		}
		
		/// <summary>
		/// Every name must match at least one bundle, otherwise FindBundles throws before anything
		/// is resolved. A name can add several bundles, e.g. matches in more than one catalog.
		/// </summary>
		public void Transact(IBundleManager manager, string[] installs, string[] removals) {
			
			ArrayList install_bundles = new ArrayList ();
			ArrayList removal_bundles = new ArrayList ();

			foreach (string install in installs) {
				// Installs match only uninstalled bundles, so naming an already installed bundle
				// fails as not found.
				install_bundles.AddRange (FindBundles(manager, install, false)); // bundle must not be installed for installs
			}
			
			foreach (string removal in removals) {
				// Removals match only installed bundles.
				removal_bundles.AddRange (FindBundles(manager, removal, true)); // bundle must be installed for removal
			}
			
			Transact(manager,
					(BundleInfo[]) install_bundles.ToArray (typeof (BundleInfo)),
					(BundleInfo[]) removal_bundles.ToArray (typeof (BundleInfo)));
		}

	}

	/// <summary>
	/// This the bundle install command.
	/// Given a collection of bundle names, attempt to install them
	/// </summary>
	internal class BundleInstallCommand : BundleTransactionCommand {
		public override string Name {
			get { return "bundle-install"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bin" }; }
		}
		
		public override string Description {
			get { return GetString("Install bundles"); }
		}
		
		public override string Arguments {
			get { return "<bundle> <bundle> ... | --entire-catalog <catalog> <catalog> ..."; }
		}

		[Option ("Install all of the bundles from the catalogs specified", "entire-catalog")]
		public bool entireCatalog = false;
		
		public override void Execute() {
			// With entire-catalog the arguments are catalog names and every public bundle in them
			// that is not installed yet is requested; the resolver refuses installed ones.
			if (entireCatalog) {
				ArrayList bundles = new ArrayList ();
				
				IBundleManager manager = (IBundleManager) Activate("IBundleManager",
					typeof(IBundleManager));
				
				if (RemainingArguments.Length == 0) {
					Command.Error(GetString("At least one catalog must be specified"));
				}
				
				foreach (string scatalog in RemainingArguments) {
					CatalogInfo catalog = Catalogs.FindCatalog(scatalog);
					
					foreach (BundleInfo bundle in manager.GetPublicBundles(catalog)) {
						if (!bundle.IsInstalled)
							bundles.Add (bundle);
					}
				}
				
				Transact(manager, 
						(BundleInfo[]) bundles.ToArray (typeof (BundleInfo)),
						new BundleInfo[0]);
			} else {
				Transact(RemainingArguments, new string[0]);
			}
		}
	}
	
	/// <summary>
	/// This the bundle remove command.
	/// Given a collection of bundle names, attempt to removed them
	/// </summary>
	internal class BundleRemoveCommand : BundleTransactionCommand {
		public override string Name {
			get { return "bundle-remove"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "brm" }; }
		}
		
		public override string Description {
			get { return GetString("Remove bundles"); }
		}

		public override void Execute() {
			Transact(new string[0], RemainingArguments);
		}
	}

	/// <summary>
	/// This the bundle upgrade command.
	/// </summary>
	internal class BundleUpgradeCommand : BundleTransactionCommand {
		public override string Name {
			get { return "bundle-upgrade"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bup" }; }
		}
		
		public override string Description {
			get { return GetString("Upgrade bundles"); }
		}
		
		public override void Execute() {
            IBundleManager manager = (IBundleManager)Activate("IBundleManager", typeof(IBundleManager));
            BundleInfo[] upgrades = manager.GetUpgrades();

            // Returns early so that Transact does not stop with "No operations specified" when
            // nothing is upgradable.
            if (upgrades.Length == 0)
            {
                Console.WriteLine(GetString("No upgrades available."));
                return;
            }

            Transact(manager, upgrades, new BundleInfo[0]);
            Console.WriteLine(GetString("Successfully upgraded bundles"));
		}
	}
	
	/// <summary>
	/// This the bundle search command.
	/// Given a collection of search terms, list the bundles whose names contain them
	/// </summary>
	internal class BundleSearchCommand : Command {
		public override string Name {
			get { return "bundle-search"; }
		}
		
		public override string[] Aliases {
			get { return new string[1] { "bse" }; }
		}
		
		public override string Description {
			get { return GetString("Search for bundles"); }
		}

		public override string Category {
			get { return GetString("Bundle management"); }
		}
		
		[Option ("Only installed bundles", 'i', "installed-only")]
		public bool installedOnly = false;
		
		private BundleInfo[] Search(IBundleManager manager, string[] queries) {
			ArrayList list = new ArrayList ();
			
			// The installed condition comes first, joined with "and": the daemon's query drops a
			// bundle at the first failing term that is followed by "and".
			if (installedOnly) {
				list.Add ("IsInstalled");
				list.Add ("is");
				list.Add (true);
			};

			// Searches the command arguments; the queries parameter is not read. Terms are joined
			// with "or", so any term matching is enough.
			foreach (string term in RemainingArguments) {
				if (installedOnly && list.Count == 3) list.Add ("and");
				else if (list.Count != 0) list.Add ("or");
				
				list.Add ("Name");
				list.Add ("contains");
				list.Add (term);
			}
			
			return manager.Query (list);
		}
		
		public override void Execute() {
			IBundleManager manager = (IBundleManager) Activate("IBundleManager", typeof(IBundleManager));
			
			Formatter formatter = new Formatter("S", GetString("Catalog"), GetString("Name"), GetString("Version"), GetString("Type"));
			
			BundleInfo[] bundles = Search(manager, RemainingArguments);
			
			foreach (BundleInfo bundle in bundles) {
				string display_name = bundle.Name;
				if (bundle.DisplayName != null && bundle.DisplayName != "")
					display_name = bundle.DisplayName;
				
				// A bundle may belong to several catalogs; they are shown comma-separated, e.g.
				// "main, extra". The first entry is read without a length check, so each result is
				// expected to carry at least one catalog.
				string catalogs = Catalogs.GetCatalogName(bundle.Catalogs[0]);
				for (int i = 1; i < bundle.Catalogs.Length; i++)
					catalogs += ", " + Catalogs.GetCatalogName(bundle.Catalogs[i]);

				formatter.AddRow(
					BundleListCommand.GetStatus(bundle),
					catalogs,
					display_name,
					bundle.Version,
					bundle.Type);
			}
			
			if (formatter.Count > 0) Console.WriteLine(formatter);
			else Console.WriteLine(GetString("--- No bundles found ---"));
		}
	}
}
