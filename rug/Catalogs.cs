using System;
using System.Text;
using System.Text.RegularExpressions;

using Mono.Unix;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Rug {

	/// <summary>
	/// Static helpers for looking up catalogs; the bundle manager and catalog list are fetched on
	/// first use and kept for the process lifetime.
	/// </summary>
	public sealed class Catalogs {
		private static IBundleManager bundleManager;
		private static CatalogInfo[] catalogList;
		
		private static IBundleManager BundleManager {
			get {
				if (bundleManager == null)
					bundleManager = (IBundleManager) Command.Activate ("IBundleManager",
						typeof(IBundleManager));
				
				return bundleManager;
			}
		}
		
		/// <summary>
		/// Gets the list of available catalogs from the bundle manager.
		/// The list is fetched once and cached.
		/// </summary>
		/// <returns>
		/// CatalogInfo[]  -- Array containing all of the catalogs.
		/// </returns>
		public static CatalogInfo[] GetCatalogs() {
			return GetCatalogs (BundleManager);
		}

		public static CatalogInfo[] GetCatalogs(IBundleManager bm) {
			// Cached after the first call, even when called with a different manager, so catalogs
			// added later are not seen.
			if (Catalogs.catalogList == null)
				Catalogs.catalogList = bm.GetPublicCatalogs();
			
			return Catalogs.catalogList;
		}

		public static CatalogInfo FindCatalog(string catalog) {
			return FindCatalog (BundleManager, catalog, true);
		}

		public static CatalogInfo FindCatalog(string catalog, bool isFatal) {
			return FindCatalog (BundleManager, catalog, isFatal);
		}
			
		public static CatalogInfo FindCatalog(IBundleManager bm, string catalog, bool isFatal) {
			string catalog_l = catalog.ToLower();
			
			Regex pattern = null;
			// create a regex if the catalog name contains a wildcard
			if (catalog_l.IndexOf('*') >= 0 || catalog_l.IndexOf('?') >= 0) {
				// Escape the pattern.  Note that Regex.Escape emits
				// backslashes for wildcard chars, so fix them back up
				string regexp = Regex.Escape(catalog_l);
				regexp = regexp.Replace("\\*", ".*");
				regexp = regexp.Replace("\\?", ".");
				regexp = "^" + regexp + "$";
				pattern = new Regex(regexp, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			}
			
			foreach(CatalogInfo info in GetCatalogs(bm)) {
				// Exact and case-insensitive matches on name or display name are tried per catalog
				// along with the pattern, and the first catalog in list order that matches in any
				// way wins.
				if (info.Name == catalog || info.DisplayName == catalog ||
						info.Name.ToLower() == catalog_l ||
						(info.DisplayName != null && info.DisplayName.ToLower() == catalog_l) ||
						(pattern != null && (pattern.IsMatch(info.Name) || 
						(info.DisplayName != null && pattern.IsMatch(info.DisplayName))))) {
					return info;
				}
			}
			
			if (isFatal) {
				Command.Error(Command.GetString("'{0}' is not a valid catalog."), catalog);
			}
			
			// Reached only when not fatal; the caller gets CatalogInfo.Empty and must handle it.
			Command.Warning(Command.GetString("'{0}' is not a valid catalog."), catalog);

			return CatalogInfo.Empty;
		}

		public static string GetCatalogName(CatalogInfo catalog) {
			if (catalog.DisplayName != null && catalog.DisplayName != "") 
				return catalog.DisplayName;
			return catalog.Name;
		}
	}
}
