/*
 * Points PackageLocks' private lock folder at a new temporary folder that holds a locks file with
 * three entries. Save must then rewrite the file with no lock elements, so nothing of the longer
 * earlier content survives.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;

namespace Taldeto.Tests
{
	public class PackageBundleTests
	{
		[Fact]
		public void SavedLocksFileHoldsNothingOfTheLongerOldOne ()
		{
			string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "pl-" + Guid.NewGuid ().ToString ("N"))).FullName;
			typeof (PackageLocks).GetField ("PACKAGE_LOCK_PATH", BindingFlags.NonPublic | BindingFlags.Static).SetValue (null, dir);
			File.WriteAllText (dir + "/package-locks.xml", "<locks><lock name=\"a\"/><lock name=\"b\"/><lock name=\"c\"/></locks>");
			PackageLocks.Save ();
			Assert.Empty (XDocument.Load (dir + "/package-locks.xml").Root.Elements ());
			Directory.Delete (dir, true);
		}
	}
}
