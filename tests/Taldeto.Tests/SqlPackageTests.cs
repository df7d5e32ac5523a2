/*
 * Checks that apostrophes in a package's name and summary, and in its catalog id, come back
 * unchanged after SqlPackage stores the package and reads it back by that catalog.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// xUnit runs tests in the database collection one at a time.
	/// </summary>
	[Collection ("database")]
	public class SqlPackageTests
	{
		[Fact]
		public void ApostrophesAreStoredAsWrittenAndFoundByCatalog ()
		{
			DatabaseTests.Open ();
			Package p = ZenPackage.FromXml (new XmlTextReader (new StringReader (
				"<packages><package><name>o'neil</name><summary>it's</summary></package></packages>"))).ToArray () [0];
			Catalog c = new Catalog ();
			c.Id = "tc'" + c.Id;
			p.Catalog = c;
			SqlPackage.AddPackage (p);

			Package read = (Package) SqlPackage.GetPackagesByCatalog (c).Cast<Package> ().Single ();
			Assert.Equal ("o'neil it's", read.Name + " " + read.Summary);
		}
	}
}
