/*
 * Round-trips settings through ConfigEngine files at a fresh temporary path, which Dispose deletes
 * after each test. Values set before the file exists and key deletions must survive Sync and a
 * reopen, and malformed lines must be skipped.
 */
using System;
using System.IO;
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class ConfigEngineTests : IDisposable
	{
		string file = Path.Combine (Path.GetTempPath (), "config-" + Guid.NewGuid ());

		public void Dispose ()
		{
			File.Delete (file);
		}

		[Fact]
		public void ValuesSetBeforeTheFileExistsAndDeletionsAreSaved ()
		{
			ConfigEngine config = new ConfigEngine (file);
			// The value holds backslashes, backslash-letter pairs that look like escapes, and a
			// real newline, and each must come back unchanged.
			config.SetString ("s", "path", "C:\\new\\r\\\\n\nend");
			config.SetInt ("s", "count", 2);
			config.Sync ();

			ConfigEngine read = new ConfigEngine (file);
			Assert.Equal ("C:\\new\\r\\\\n\nend", read.GetString ("s", "path"));
			read.DeleteKey ("s", "count");
			read.Sync ();
			Assert.Null (new ConfigEngine (file).GetString ("s", "count"));
		}

		[Fact]
		public void ALineWithoutEqualsIsSkipped ()
		{
			File.WriteAllText (file, "[s]\nbogus\na=1\n");
			Assert.Equal ("1", new ConfigEngine (file).GetString ("s", "a"));
		}
	}
}
