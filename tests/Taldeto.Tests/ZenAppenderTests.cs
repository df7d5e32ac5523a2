using System.Reflection;
using log4net.Core;
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class ZenAppenderTests
	{
		[Fact]
		public void AMessageThatFailsOtherThanOnTheNetworkLeavesTheQueue ()
		{
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
			// No web request can be made for this scheme, so the send fails without a WebException.
			ZenAppender appender = new ZenAppender ("nosuch://log");
			BlockingQueue queue = (BlockingQueue) typeof (ZenAppender).GetField ("queue", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null);
			try {
				appender.DoAppend (new LoggingEvent (null, null, "test", Level.Info, new LogMessage ("TEST"), null));
				Daemon.WaitUntil (() => queue.Count == 0, "the message to leave the queue", 10);
			} finally {
				appender.Stop ();
			}
		}
	}
}
