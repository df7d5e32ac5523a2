using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	/// <summary>
	/// Once the schedule has fired, each setter recomputes Next from the last firing at once, so a
	/// change to the refresh interval takes effect without waiting for the next firing.
	/// </summary>
	public class RefreshSchedule : RecurringSchedule
	{
		public RefreshSchedule (string name) : base (name)
		{
		}

		public override DateTime EndTime {
			get {
				return base.EndTime;
			}
			set {
				lock (this) {
					base.EndTime = value;
					if (prev != DateTime.MinValue) {
						next = prev;
						ComputeNext ();
					}
				}
			}
		}

		public override RecurrenceType RecurrenceType {
			get {
				return base.RecurrenceType;
			}
			set {
				lock (this) {
					base.RecurrenceType = value;
					if (prev != DateTime.MinValue) {
						next = prev;
						ComputeNext ();
					}
				}
			}
		}

		public override TimeSpan CustomFrequency {
			get {
				return base.CustomFrequency;
			}
			set {
				lock (this) {
					base.CustomFrequency = value;
					if (prev != DateTime.MinValue) {
						next = prev;
						ComputeNext ();
					}
				}
			}
		}

		public override bool Equals (object o)
		{

			if (o == null)
				return false;

			Type t = o.GetType ();
			if (t != typeof (RefreshSchedule))
				return false;
			
			RefreshSchedule rs = o as RefreshSchedule;
			
			// Refresh schedules are identified by name alone, so one with a changed interval still
			// matches the old entry.
			return (this.Name == rs.Name);
		}

		public override int GetHashCode ()
		{
			return this.Name.GetHashCode ();
		}
	}
}
