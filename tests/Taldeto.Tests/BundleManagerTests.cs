/*
 * Checks that BundleManager.Resolve handles bundles that pre-require each other without looping.
 * Asking for one bundle of such a pair brings in both, with the required one ahead, whether
 * installing from a catalog or removing from the system catalog.
 */
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class BundleManagerTests
	{
		public BundleManagerTests ()
		{
			// The restored system catalog may hold file bundles, whose cache reads the preferences.
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
		}

		static Bundle Requiring (string id, string required, BundleStatus status)
		{
			Bundle bundle = new NoopBundle { Id = id, Name = id, Version = 1, Status = status };
			bundle.AddDependency (new BundleDependency { Type = BundleDependencyType.PreRequires, Id = required });
			return bundle;
		}

		[Fact]
		public void BundlesThatRequireEachOtherAreInstalledAndRemovedTogether ()
		{
			Bundle a = Requiring ("cycle-a", "cycle-b", BundleStatus.Unknown), b = Requiring ("cycle-b", "cycle-a", BundleStatus.Unknown);
			Bundle x = Requiring ("cycle-x", "cycle-y", BundleStatus.Installed), y = Requiring ("cycle-y", "cycle-x", BundleStatus.Installed);
			Catalog catalog = new Catalog ("cycle", "Cycle");
			catalog.Add (a);
			catalog.Add (b);
			BundleManager.Add (catalog);
			BundleManager.SystemCatalog.Add (x);
			BundleManager.SystemCatalog.Add (y);
			// The catalogs and the system catalog are shared static state, so the finally takes
			// the test's bundles back out even when an assertion fails.
			try {
				// Installing a pulls in b, which a requires, and b comes first; removing x also
				// removes y, which requires it, and y goes first.
				Assert.Equal (new [] { b, a }, BundleManager.Resolve (new [] { a }, new Bundle [0]).Installs);
				Assert.Equal (new [] { y, x }, BundleManager.Resolve (new Bundle [0], new [] { x }).Removals);
			} finally {
				BundleManager.Remove (catalog);
				BundleManager.SystemCatalog.Remove (x);
				BundleManager.SystemCatalog.Remove (y);
			}
		}
	}
}
