using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class ResolvableQueryTests
	{
		static ResolvableQueryTests ()
		{
			if (DaemonProperties.Target == null)
				DaemonProperties.Target = OSTarget.Empty;
		}

		static string [] Names (IEnumerable found)
		{
			return found.Cast<Package> ().Select (p => p.Name).ToArray ();
		}

		[Fact]
		public void NotEqualToInvertsTheInstalledAndArchTerms ()
		{
			ResolvableCatalog packages = ZenPackage.FromXml (new XmlTextReader (new StringReader ("<packages>" +
				"<package><name>a</name><arch>noarch</arch></package><package><name>b</name><arch>x86_64</arch></package></packages>")));
			packages.LookupPackagesByName ("a") [0].IsInstalled = true;

			Assert.Equal (new [] { "b" }, Names (packages.Query ("IsInstalled", "!=", true)));
			Assert.Equal (new [] { "b" }, Names (packages.Query ("Arch", "!=", Arch.noarch)));
		}

		[Fact]
		public void AnArchTermAfterAUserStringWithADotButNoArchCounts ()
		{
			Assert.True (ResolvableQuery.QuerySpecifiedArch (new object [] { "UserString", "is", "foo.bar", "and", "Arch", "is", Arch.x86_64 }));
		}
	}
}
