using System;
using System.Collections;
using System.Text;

namespace Novell.Talsario.Taldeto.Scheduling
{
	/// <summary>
	/// Fires on the chosen weekdays at StartTimeBound. With a RepeatFrequency it also repeats
	/// within the window between the start and end bounds, which may run past midnight.
	/// </summary>
	public class DaysOfWeekSchedule : RecurringSchedule
	{
		ArrayList weekDays = new ArrayList ();
		TimeSpan  frequency = TimeSpan.Zero;		
		TimeSpan  startBound = TimeSpan.MinValue;		
		TimeSpan  endBound = TimeSpan.MinValue;		

		public DaysOfWeekSchedule (string name) : base (name)
		{
		}

		public TimeSpan StartTimeBound {
			get {
				return startBound;
			}
			set {
				startBound = value;
			}
		}

		public TimeSpan EndTimeBound {
			get {
				return endBound;
			}
			set {
				endBound = value;
			}
		}

		public System.Collections.IEnumerable WeekDays {
			get {
				return weekDays;
			}
			set {
				weekDays = new ArrayList ();
				foreach (DayOfWeek day in value)
					weekDays.Add (day);					
			}
		}

		public TimeSpan RepeatFrequency {
			get {
				return frequency;
			}
			set {
				frequency = value;
			}
		}

		public bool IsScheduleDayOn (DateTime curr)
		{		
			foreach (DayOfWeek week in weekDays)				
				if (curr.DayOfWeek == week)
					return true;
			
			return false;
		}

		private DateTime GetNextScheduleTime (DateTime curr)
		{
			// The result is midnight of the current day plus the start bound, then moved to the
			// first matching day after today. The current day is never chosen.
			DateTime next = new DateTime (curr.Year, curr.Month, curr.Day);
			next = next.Add (startBound);
			
			// This checks at most 7 days ahead. If no weekday is set, the result is simply seven
			// days later.
			for (int i=1; i < 8; ++i) {
				next = next.AddDays (1);
				if (IsScheduleDayOn (next))										
					break;				
			}
			
			return (next <= EndTime) ? next : DateTime.MinValue;
		}

		protected override DateTime ComputeNext (DateTime curr)
		{
			// Up to the end bound of a window that crosses midnight, curr is in the window of the
			// day before.
			DateTime day = (startBound > endBound && curr.TimeOfDay <= endBound) ? curr.AddDays (-1) : curr;
			if ((frequency != TimeSpan.Zero) && 
				IsScheduleDayOn (day)) {

				DateTime next = curr.Add (frequency);
				
				if (next > EndTime)
					return DateTime.MinValue;
				
				// With bounds of 08:00 to 17:00 and 2 hour repeats, 15:00 becomes 17:00 and is
				// kept. 17:00 becomes 19:00, which falls through to the next weekday at 08:00.
				if (next.TimeOfDay > startBound &&
					next.TimeOfDay <= endBound)
					return next;
						
				// A start bound after the end bound marks a window that crosses midnight. A repeat
				// is then kept while it stays in that window: after the start bound on its day or up
				// to the end bound on the day after.
				if (startBound > endBound)
					if ((next.Date == day.Date && next.TimeOfDay > startBound) ||
						(next.Date == day.Date.AddDays (1) && next.TimeOfDay <= endBound))
						return next;
				
				// Otherwise, fall through to GetNextScheduleTime				
			}
			
			return GetNextScheduleTime (day);
		}
		
		public override bool Equals (object o)
		{
			if (o == null)
				return false;
			
			Type t = o.GetType ();
			if (t != typeof (DaysOfWeekSchedule))
				return false;
		
			DaysOfWeekSchedule dows = o as DaysOfWeekSchedule;

			bool baseEquals = (this.Name == dows.Name && this.RecurrenceType == dows.RecurrenceType &&
					   this.CustomFrequency == dows.CustomFrequency &&
					   this.RepeatFrequency == dows.RepeatFrequency);
			if (!baseEquals)
				return false;
			
			int count= 0;
			
			foreach (DayOfWeek day in dows.WeekDays) {
				if (!this.weekDays.Contains (day))
					return false;
				
				count++;
			}
			
			return count == this.weekDays.Count;
		}

		public override int GetHashCode ()
		{
			StringBuilder sb = new StringBuilder ();
			sb.AppendFormat ("{0}{1}{2}{3}", this.Name, this.RecurrenceType, this.CustomFrequency, this.RepeatFrequency);
			
			foreach (DayOfWeek day in this.weekDays)
				sb.Append (day);
			
			return sb.ToString ().GetHashCode ();
		}
	}
}
