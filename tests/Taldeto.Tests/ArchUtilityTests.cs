/*
 * Checks ArchUtility's name parsing, which trims and ignores case and gives (Arch) -1 for an
 * unknown or null name. Also checks its ranking of a package architecture against a system
 * architecture.
 */
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class ArchUtilityTests
	{
		[Fact]
		public void NamesRoundTripAndUnknownNamesGiveTheSentinel ()
		{
			Assert.Equal (Arch.x86_64, ArchUtility.FromString ("x86_64"));
			Assert.Equal (Arch.i686, ArchUtility.FromString (" I686 "));
			Assert.Equal ("ppc64", ArchUtility.ToString (ArchUtility.FromString ("ppc64")));
			Assert.Equal ((Arch) (-1), ArchUtility.FromString ("sparc"));
			Assert.Equal ((Arch) (-1), ArchUtility.FromString (null));
		}

		[Fact]
		public void CompatibilityPrefersTheSystemArchThenTheClosest ()
		{
			// The system's own arch ranks 0 and noarch 1, other usable arches rank above 1, and
			// negative means the package cannot be used, as for ppc64 or x86_64 on an i686 system.
			Assert.Equal (0, ArchUtility.GetCompatability (Arch.x86_64, Arch.x86_64));
			Assert.Equal (1, ArchUtility.GetCompatability (Arch.x86_64, Arch.noarch));
			int i686 = ArchUtility.GetCompatability (Arch.x86_64, Arch.i686);
			int i386 = ArchUtility.GetCompatability (Arch.x86_64, Arch.i386);
			Assert.True (i686 > i386 && i386 > 1);
			Assert.True (ArchUtility.GetCompatability (Arch.x86_64, Arch.ppc64) < 0);
			Assert.True (ArchUtility.GetCompatability (Arch.i686, Arch.x86_64) < 0);
		}
	}
}
