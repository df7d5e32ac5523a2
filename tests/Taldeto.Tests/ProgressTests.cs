/*
 * Checks how the progress types stop. Abort wakes every thread blocked in WaitForStop, and a later
 * Update keeps the Aborted status. A child removed from a MultiProgress no longer passes its
 * failure up. A process that ends on its own keeps Succeeded after Kill.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Xunit;

namespace Taldeto.Tests
{
	public class ProgressTests
	{
		[Fact]
		public void EveryWaiterWakesAndALateUpdateLeavesTheStopAlone ()
		{
			Progress p = new Progress ("p");
			Thread [] waiters = { new Thread (() => p.WaitForStop ()), new Thread (() => p.WaitForStop ()) };
			foreach (Thread t in waiters) { t.IsBackground = true; t.Start (); }
			// Gives both threads time to block in WaitForStop before the abort.
			Thread.Sleep (300);
			p.Abort ("stop");
			foreach (Thread t in waiters)
				Assert.True (t.Join (5000));
			p.Update (50);
			Assert.Equal (ProgressStatus.Aborted, p.Status);
		}

		[Fact]
		public void ARemovedChildNoLongerReachesTheParent ()
		{
			MultiProgress mp = new MultiProgress ("mp");
			Progress kept = new Progress ("kept"), removed = new Progress ("removed");
			mp.Add (kept);
			mp.Add (removed);
			mp.Remove (removed);
			mp.Start ();
			removed.Fail (new Exception ("x"), "x");
			Assert.Null (mp.Exception);
			Assert.Null (mp.Message);
		}

		[Fact]
		public void UnreadOutputDoesNotBlockTheProcessAndKillAfterTheEndDoesNothing ()
		{
			// The 200000 bytes of output are never read here, so the process can stop only if
			// ProcessProgress consumes the output itself.
			ProcessProgress p = new ProcessProgress ("out", new ProcessStartInfo ("sh", "-c 'head -c 200000 /dev/zero'"));
			ManualResetEvent stopped = new ManualResetEvent (false);
			p.Stopped += delegate { stopped.Set (); };
			p.Start ();
			Assert.True (stopped.WaitOne (10000));
			p.Kill ();
			Assert.Equal (ProgressStatus.Succeeded, p.Status);
		}
	}
}
