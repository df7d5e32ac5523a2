/*
 * Inserts two rows of one patch name, version 2 before version 1, each linked to its patch_details
 * row by last_insert_rowid. GetUpdates must return that name once, as version 2, whatever the
 * insert order.
 */
using System.Linq;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;

namespace Taldeto.Tests
{
	[Collection ("database")]
	public class PatchTests
	{
		[Fact]
		public void UpdatesKeepTheNewestAppliedPatchWhateverTheRowOrder ()
		{
			DatabaseTests.Open ();
			foreach (string version in new [] { "2", "1" })
				DatabaseTests.Exec ("INSERT INTO resolvables (name, version, release, epoch, arch, installed_size, catalog, installed, local, status, kind) " +
					"VALUES ('tp-order', '" + version + "', '1', 0, 0, 0, 'tp', 0, 0, 2, 0); " +
					"INSERT INTO patch_details VALUES (last_insert_rowid (), 'tp', 0, 0, 0, 0, 's', 'd')");

			Assert.Equal ("2", Patch.GetUpdates ().Single (p => p.Name == "tp-order").Version);
		}
	}
}
