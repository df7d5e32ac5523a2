/*
 * A recurring schedule in which each firing opens a window of Duration length. IsInWindow tests a
 * time against the window that began at Previous, and equality and hashing also take Duration in.
 */
using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class WindowSchedule : RecurringSchedule
	{
		private TimeSpan duration;

		public WindowSchedule (string name) : base (name)
		{
		}

		public TimeSpan Duration {
			get {
				return duration;
			}
			set {
				duration = value;
			}
		}

		public bool IsInWindow (DateTime time)
		{
		    lock (this) {
			// Both ends are exclusive: with Previous at 10:00 and Duration of one hour, 10:30 is
			// inside, while 10:00 and 11:00 are outside.
			return (time > Previous) && (time < Previous.Add (duration));
		   }
		}


		public override bool Equals (object o)
		{

			if (o == null)
				return false;

			Type t = o.GetType ();
			if (t != typeof (WindowSchedule))
				return false;

			WindowSchedule ws = o as WindowSchedule;

			return (this.Name == ws.Name && this.RecurrenceType == ws.RecurrenceType &&
				this.CustomFrequency == ws.CustomFrequency && this.Duration == ws.Duration);
		}

		public override int GetHashCode ()
		{
			string s = string.Format ("{0}{1}{2}{3}", this.Name, this.RecurrenceType, this.CustomFrequency,
				this.Duration);
			
			return s.GetHashCode ();
		}
	}
}
