/*
 * Checks that WebCache, given the file URI of an existing temporary file, returns that file's
 * local path.
 */
using System;
using System.IO;
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class WebCacheTests
	{
		[Fact]
		public void ALocalFileWithASpaceInItsPathIsFound ()
		{
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
			string file = Path.Combine (Path.GetTempPath (), "web cache " + Guid.NewGuid ());
			File.WriteAllText (file, "x");
			try {
				// AbsoluteUri escapes the space in the name as %20.
				Assert.Equal (file, new WebCache (Path.GetTempPath ()).Download (new Uri (file).AbsoluteUri));
			} finally {
				File.Delete (file);
			}
		}
	}
}
