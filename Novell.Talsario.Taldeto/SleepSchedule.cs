/*
 * Schedule that fires once the daemon has been idle longer than the sleep-interval preference, in
 * seconds. Next is recomputed at construction and on each Trigger, and Reset records activity.
 */
using System;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Scheduling;

namespace Novell.Talsario.Taldeto
{
	public class SleepSchedule : Schedule
	{
		DateTime next;
		DateTime lastActivity;

		public SleepSchedule() : base ("Sleep")
		{
			preventsSleep = false;
			next = GetNext ();
		}

		public override DateTime Previous {
			get {
				// Don't track previous runs
				return DateTime.MinValue;
			}
		}
		
		public override DateTime Next {
			get {
				return next;
			}
		}
		
		public override void Trigger ()
		{
			next = GetNext ();

			// With interval 300, a Reset at 10:00:00 and a trigger at 10:05:01 gives 301 s, so the
			// base Trigger runs. Without any Reset, lastActivity is MinValue and the check passes.
			if ((DateTime.Now - lastActivity).TotalSeconds > PreferenceManager.GetInteger ("sleep-interval"))
				base.Trigger ();
		}

		DateTime GetNext ()
		{
			int interval = PreferenceManager.GetInteger ("sleep-interval");
			
			if (interval == 0)
				return DateTime.MaxValue;
			else
				return DateTime.Now + TimeSpan.FromSeconds (interval);
		}

		public void Reset ()
		{
			lastActivity = DateTime.Now;
		}
	}
}
