using System;
using System.IO;
using Mono.Unix;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;

namespace Taldeto.Tests
{
	public class RollbackManagerTests
	{
		[Fact]
		public void RestoredSymlinkIsMadeAtItsNameAndPointsToItsTarget ()
		{
			string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "rm-" + Guid.NewGuid ().ToString ("N"))).FullName;
			// An entry with a Target is restored as a symbolic link at Name, pointing to Target.
			RollbackManager.RestoreFiles (new [] { new PackageHistoryFile { Name = dir + "/link", Target = dir + "/target" } });
			Assert.Equal (dir + "/target", new UnixSymbolicLinkInfo (dir + "/link").ContentsPath);
			Directory.Delete (dir, true);
		}
	}
}
