/*
 * A blackout covering one fixed span, from StartTime through StartTime plus Duration.
 */
using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class SimpleBlackout : IBlackout
	{
		private DateTime startTime;
		private TimeSpan duration;

		public SimpleBlackout (DateTime start, TimeSpan duration)
		{
			this.StartTime = start;
			this.Duration = duration;
		}

		public DateTime StartTime {
			get {
				return startTime;
			}
			set {
				startTime = value;
			}
		}

		public TimeSpan Duration {
			get {
				return duration;
			}
			set {
				duration = value;
			}
		}

		public bool IsBlackedOut (DateTime time)
		{
			// Both ends are inclusive: a 9:00 start with 30 minutes covers 9:00 and 9:30 but not
			// 9:30:01. A negative duration covers nothing.
			if (time >= startTime && time <= startTime.Add (duration))
				return true;

			return false;
		}
	}
}
