using System;
using System.Collections;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Packaging.Public;
using Mono.Unix.Native;
using System.IO;
using Novell.Talsario.Utility;
using ResolverInfo = Novell.Talsario.Taldeto.Packaging.Public.ResolverInfo;

namespace Novell.Talsario.Rug {
	/// <summary>
	/// Installs resolvables named on the command line or every package from the given catalogs. It
	/// can also remove ones prefixed with "!" or "~".
	/// </summary>
	internal class InstallCommand : TransactionCommand {
		[Option("Allow unsubscribed catalogs", 'u', "allow-unsubscribed")]
		public bool allowUnsubscribed = false;

		[Option("Only download packages", 'd', "download-only")]
		public bool downloadOnly = false;

		[Option("Install all of the packages from the catalogs specified", "entire-catalog")]
		public bool entireCatalog = false;

		public InstallCommand() {}

		public override string Name {
			get {
				return "install";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "in" };
			}
		}

		public override string Description {
			get {
				return GetString("Install packages");
			}
		}

		public override string Category {
			get {
				return GetString("Package management");
			}
		}

		public override string Arguments {
			get {
				return "[-t resolvableType] [-c catalog] resolvable1 [resolvable2] ...";
			}
		}

		public override void Execute()
		{
			ResolvableInfo[] installs, removals;

			if (entireCatalog) {
				PackagesFromCatalogs(RemainingArguments, out installs, out removals);
			} else {
				PackagesFromCommandLine(RemainingArguments, allowUnsubscribed,
					out installs, out removals);
			}
			if (installs.Length == 0 && removals.Length == 0) {
				Console.WriteLine(GetString("Nothing to install."));
				Command.Exit (0);
			}

			IPackageManager pm = PackageManager;
			ResolverInfo resolver = ResolveDeps(pm, installs, removals);

			// Download-only, too, hands over what the resolver listed: its installs with their
			// dependencies, its upgrades and its removals.
			Transact(pm, resolver, downloadOnly);
		}

		/// <summary>
		/// Generates a list of packages from a given set of catalogs.
		/// </summary>
		/// <param name="catalogs">
		/// The names of the catalogs whose packages are to be installed (not null).
		/// </param>
		/// <param name="installs">
		/// A <see cref="ResolvableInfo[]"/> that the new packages will be returned in.
		/// This will never be null, but may be empty.
		/// </param>
		/// <param name="removals">
		/// A <see cref="ResolvableInfo[]"/> that removed packages (empty) will be returned in.
		/// This will never be null.
		/// </param>
		private void PackagesFromCatalogs(string[] catalogs, out ResolvableInfo[] installs, out ResolvableInfo[] removals)
		{
			if (catalogs.Length == 0) {
				Command.Error(GetString("No catalogs specified"));
			}

			ArrayList list = new ArrayList();
			foreach (string catalog in catalogs) {
				// Each named catalog must contain packages, otherwise the command stops. Every
				// matching package is queued, including packages that are already installed.
				CatalogInfo catalogInfo = Catalogs.FindCatalog(catalog);
				PackageInfo[] packages = PackageManager.Query("CatalogId", "is", catalogInfo.Id);
				if (packages.Length == 0) {
					Command.Error(GetString("No packages found in catalog '{0}'"), catalog);
				}
				list.AddRange(packages);
			}

			installs = (ResolvableInfo[]) list.ToArray(typeof (ResolvableInfo));
			removals = new ResolvableInfo[0];
		}

		/// <summary>
		/// Generates a list of packages to install based on a set of command-line arguments.
		/// </summary>
		/// <param name="args">
		/// The command-line arguments describing the packages to install (not null).<para/>
		/// Each argument should be a string, beginning with a "~" or "!" to remove a package,
		/// or "pkg.rpm" to install a package file.<para/>
		/// Each resolvable string may optionally be preceded by a -c to set the catalog, or by
		/// a -t to set the resolvable type.
		/// </param>
		/// <param name="allowUnsubscribed">
		/// Whether unsubscribed catalogues should be searched. By default, if resolvables are found in an
		/// unsubscribed catalogue (and not any other catalogues), an error message will be shown explaining
		/// this situation. Otherwise, if no resolvables are found, a message saying so will be shown.
		/// </param>
		/// <param name="installs">
		/// A <see cref="ResolvableInfo[]"/> that the packages to install will be returned in.
		/// This will never be null, but may be empty.
		/// </param>
		/// <param name="removals">
		/// A <see cref="ResolvableInfo[]"/> that the packages to remove will be returned in.
		/// This will never be null, but may be empty.
		/// </param>
		/// <seealso cref="PackagesFromCatalogs"/>
		private void PackagesFromCommandLine(string[] args, bool allowUnsubscribed, out ResolvableInfo[] installs, out ResolvableInfo[] removals)
		{
			ArrayList installsList = new ArrayList();
			ArrayList removalsList = new ArrayList();
			// A -c or -t setting stays in effect for all later arguments until it is given again.
			// It is not reset after each resolvable.
			CatalogInfo catalogInfo = CatalogInfo.Empty;
			string type = "package";

			PackageParsingState state = PackageParsingState.ExpectingAny;
			foreach (string arg in args) {
				switch (state) {
					case PackageParsingState.ExpectingCatalog:
						// A value that starts with "-" is taken to be a missing value, not a
						// catalog or type name.
						if (arg.StartsWith("-")) {
							Command.Error(GetString("-c specified without catalog."));
						}
						catalogInfo = Catalogs.FindCatalog(arg);
						state = PackageParsingState.ExpectingAny;
						continue;
					case PackageParsingState.ExpectingType:
						if (arg.StartsWith("-")) {
							Command.Error(GetString("-t specified without resolvable."));
						}
						type = arg;
						state = PackageParsingState.ExpectingAny;
						continue;
					case PackageParsingState.ExpectingAny:
						break;
				}

				if (arg == "-c") {
					state = PackageParsingState.ExpectingCatalog;
				} else if (arg == "-t") {
					state = PackageParsingState.ExpectingType;
				} else if (arg.StartsWith("!") || arg.StartsWith("~")) {
					string name = arg.Substring(1);
					PackageInfo[] packages = FindPackageOnSystem(name);
					if (packages.Length < 1) {
						Command.Error(GetString("Unable to find package '{0}'"), name);
					} else {
						removalsList.AddRange(packages);
					}
				} else {
					string lower = arg.ToLower();
					// A ".rpm" argument that cannot be read as a package file is not an error. It
					// falls through and is searched for as a resolvable name.
					if (lower.EndsWith(".rpm")) {
						PackageInfo package = PackageManager.QueryFile(Path.GetFullPath(arg));
						if (package != null) {
							installsList.Add(package);
							continue;
						}
					}

					// This is a regular resolvable.
					ArrayList queryArgs = new ArrayList();
					queryArgs.Add("UserString");
					queryArgs.Add("=");
					queryArgs.Add(arg);
					queryArgs.Add("and");
					queryArgs.Add("IsInstalled");
					queryArgs.Add("=");
					queryArgs.Add(false);
					// An explicit catalog replaces the subscribed-only filter. Without a catalog,
					// only subscribed catalogs are searched unless -u was given.
					if (!catalogInfo.Equals(CatalogInfo.Empty)) {
						queryArgs.Add("and");
						queryArgs.Add("CatalogId");
						queryArgs.Add("=");
						queryArgs.Add(catalogInfo.Id);
					} else if (!allowUnsubscribed) {
						queryArgs.Add("and");
						queryArgs.Add("IsSubscribed");
						queryArgs.Add("=");
						queryArgs.Add(true);
					}
					
					ResolvableInfo[] resolvables = FindLatestResolvables(type, queryArgs);
					// The second query drops the subscription filter only to choose the error
					// message. Its results are never installed, because both branches stop the
					// command.
					if (resolvables.Length < 1 && catalogInfo.Equals(CatalogInfo.Empty) && !allowUnsubscribed) {
						queryArgs = new ArrayList();
						queryArgs.Add("UserString");
						queryArgs.Add("=");
						queryArgs.Add(arg);
						queryArgs.Add("and");
						queryArgs.Add("IsInstalled");
						queryArgs.Add("=");
						queryArgs.Add(false);
						
						ResolvableInfo[] latestResolvables;
						latestResolvables = FindLatestResolvables(type, queryArgs);
						if (latestResolvables.Length >= 1) {
							Command.Error(GetString("A newer resolvable '{0}' is only available in an unsubscribed catalog."), arg);
						} else {
							Command.Error(GetString("'{0}' is not available, or is fully up-to-date."), arg);
						}
					}
					installsList.AddRange(resolvables);
				}
			}
			// A trailing -c or -t with no value is an error.
			if (state == PackageParsingState.ExpectingCatalog) {
				Command.Error(GetString("-c specified without catalog."));
			} else if (state == PackageParsingState.ExpectingType) {
				Command.Error(GetString("-t specified without resolvable."));
			}

			installs = (ResolvableInfo[]) installsList.ToArray(typeof(ResolvableInfo));
			removals = (ResolvableInfo[]) removalsList.ToArray(typeof(ResolvableInfo));
		}

		enum PackageParsingState {
			ExpectingCatalog,
			ExpectingType,
			ExpectingAny,
		}

	}
}
