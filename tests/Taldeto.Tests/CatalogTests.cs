/*
 * Checks that Catalog lookups keep working while the catalog changes. A second thread keeps adding
 * and removing a bundle named n, while the test thread looks up b19 20000 times, alternately by
 * name and by name with version, and each lookup must find it.
 */
using System.Threading;
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class CatalogTests
	{
		[Fact]
		public void NameLookupsGoOnWhileAnotherThreadAddsAndRemovesBundles ()
		{
			Catalog catalog = new Catalog ("c", "C");
			for (int i = 0; i < 20; i++)
				catalog.Add (new NoopBundle { Id = "b" + i, Name = "b" + i, Version = 1 });
			bool stop = false;
			Thread changer = new Thread (() => {
				for (int i = 0; !stop; i++) {
					Bundle bundle = new NoopBundle { Id = "n" + i, Name = "n", Version = 1 };
					catalog.Add (bundle);
					catalog.Remove (bundle);
				}
			});
			changer.Start ();
			try {
				for (int i = 0; i < 20000; i++)
					Assert.NotNull (i % 2 == 0 ? catalog.LookupBundle ("b19") : catalog.LookupBundle ("b19", 1));
			} finally {
				stop = true;
				// Join waits until the changer sees stop and finishes its current add and remove.
				changer.Join ();
			}
		}
	}
}
