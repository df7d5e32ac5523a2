/*
 * Round-trips a FileBundle through BinaryFormatter, gives the restored copy a payload of one file
 * served from a loopback URL, and checks that Prepare returns a MultiProgress with two children.
 * Preferences from WebCache's assembly are registered first.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class FileBundleTests
	{
		[Fact]
		public void ARestoredBundleGivenAPayloadStartsItsDownloads ()
		{
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
			BinaryFormatter formatter = new BinaryFormatter ();
			MemoryStream stream = new MemoryStream ();
			formatter.Serialize (stream, new FileBundle { Id = "f", Name = "f", Version = 1 });
			stream.Position = 0;
			FileBundle bundle = (FileBundle) formatter.Deserialize (stream);
			XmlTextReader reader = new XmlTextReader (new StringReader ("<payload><file source='f' size='1' checksum='0' destination='/tmp/f' unpack='0'/></payload>"));
			// Read moves the reader onto the payload element, which SetPayload then parses.
			reader.Read ();
			bundle.SetPayload (reader, "http://127.0.0.1:9", OSTarget.Empty);
			Assert.Equal (2, ((MultiProgress) bundle.Prepare (BundleTransactionFlags.None)).Children.Length);
		}
	}
}
