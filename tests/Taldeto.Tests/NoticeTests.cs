/*
 * Runs a small program under Mono and checks that it exits with 0 and prints exactly one expected
 * line.
 */
using System.Diagnostics;
using Xunit;

namespace Taldeto.Tests
{
	public class NoticeTests
	{
		[Fact]
		public void NoticeProgramPrintsItsLineAndSucceeds ()
		{
			ProcessResult r = Run.Mono ("part001.exe");
			Assert.Equal (0, r.ExitCode);
			Assert.Equal ("mbas is not supported in Mono 1.1.13.xx\n", r.Output);
		}
	}
}
