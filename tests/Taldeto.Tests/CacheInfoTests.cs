/*
 * Saves a CacheInfo, reached by reflection, with an ExpectedLength of 3 << 30 bytes (3 GiB, beyond
 * the Int32 range) and checks that Restore reads the same value back from the info file.
 */
using System;
using System.IO;
using Xunit;

namespace Taldeto.Tests
{
	public class CacheInfoTests
	{
		[Fact]
		public void AnExpectedLengthOver2GBIsRestored ()
		{
			string file = Path.GetTempFileName ();
			Type t = typeof (Novell.Talsario.Taldeto.Daemon).Assembly.GetType ("Novell.Talsario.Taldeto.CacheInfo");
			object info = Activator.CreateInstance (t, file, file + ".info");
			t.GetProperty ("ExpectedLength").SetValue (info, 3L << 30);
			t.GetMethod ("Save").Invoke (info, null);
			// Both files are removed even when Restore or the assertion fails.
			try {
				object restored = t.GetMethod ("Restore").Invoke (null, new object [] { file + ".info" });
				Assert.Equal (3L << 30, t.GetProperty ("ExpectedLength").GetValue (restored));
			} finally {
				File.Delete (file);
				File.Delete (file + ".info");
			}
		}
	}
}
