/*
 * Checks that a PatchBundle survives a BinaryFormatter round trip. A bundle filled from a small
 * payload document is written to memory and read back. Five private fields are then read by
 * reflection from the copy: the patch name, file name and product, the prescript URL held in its
 * scripts list, and a non-null cache.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// Shares the preferences collection with RepositoryMetadataTests, which also registers
	/// preferences, so xunit does not run the two classes at once.
	/// </summary>
	[Collection ("preferences")]
	public class PatchBundleTests
	{
		static PatchBundleTests ()
		{
			// The bundle's cache reads the preferences.
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
		}

		[Fact]
		public void StoredBundleKeepsItsPatchFileProductAndScripts ()
		{
			PatchBundle bundle = new PatchBundle ();
			bundle.SetPayload (new XmlTextReader (new StringReader ("<payload><name>p</name><product>P</product><filename>p-1</filename>" +
				"<prescript>https://h/pre.sh</prescript></payload>")), "https://h", OSTarget.Empty);
			MemoryStream stream = new MemoryStream ();
			new BinaryFormatter ().Serialize (stream, bundle);
			stream.Position = 0;
			object copy = new BinaryFormatter ().Deserialize (stream);
			object [] fields = new [] { "patchName", "patchFileName", "productName", "scripts", "cache" }.Select (f =>
				typeof (PatchBundle).GetField (f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue (copy)).ToArray ();
			// The first three fields are compared as strings, with the scripts ArrayList flattened
			// after them, so the payload's one prescript must be the list's only entry.
			Assert.Equal (new [] { "p", "p-1", "P", "https://h/pre.sh" }, fields.Take (3).Concat (((ArrayList) fields [3]).Cast<object> ()));
			Assert.NotNull (fields [4]);
		}
	}
}
