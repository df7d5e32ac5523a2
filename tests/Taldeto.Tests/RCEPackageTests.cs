using System.IO;
using System.Linq;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class RCEPackageTests
	{
		[Fact]
		public void DepsWhoseVersionAndReleaseSplitTheSameDigitsStayApart ()
		{
			if (DaemonProperties.Target == null)
				DaemonProperties.Target = OSTarget.Empty;
			ResolvableCatalog packages = RCEPackage.FromXml (new XmlTextReader (new StringReader ("<packages>" +
				"<package><name>a</name><arch>noarch</arch><requires><dep name='x' op='&gt;=' version='1' release='23'/></requires></package>" +
				"<package><name>b</name><arch>noarch</arch><requires><dep name='x' op='&gt;=' version='12' release='3'/></requires></package></packages>")));

			Assert.Equal (new [] { "1-23", "12-3" }, packages.Cast<Package> ().Select (p => ((ResolvableDep) p.Requires.Cast<object> ().Single ()).VersionToString ()));
		}
	}
}
