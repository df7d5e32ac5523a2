/*
 * Two PackageInfo values that differ only in Id and CatalogId count as one under Distinct, so
 * their equality and hash code ignore both fields.
 */
using System.Linq;
using Novell.Talsario.Taldeto.Packaging.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class PackageInfoTests
	{
		[Fact]
		public void TheSamePackageFromTwoCatalogsIsOneHashKey ()
		{
			PackageInfo a = new PackageInfo { Id = 1, Name = "p", Version = "1-1", Arch = "noarch", CatalogId = "a" };
			PackageInfo b = new PackageInfo { Id = 2, Name = "p", Version = "1-1", Arch = "noarch", CatalogId = "b" };
			Assert.Single (new [] { a, b }.Distinct ());
		}
	}
}
