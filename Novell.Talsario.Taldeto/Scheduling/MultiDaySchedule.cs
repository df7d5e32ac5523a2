/*
 * A recurring schedule over an explicit list of dates, kept sorted so that Next is always the
 * earliest. Each firing removes the fired date and, when RecurrenceType gives a further step, adds
 * that next occurrence back, so each listed date can keep recurring on its own.
 */
using System;
using System.Collections;
using System.Text;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class MultiDaySchedule : RecurringSchedule
	{
		private ArrayList days = new ArrayList ();

		public MultiDaySchedule (string name) : base (name)
		{
		}

		public System.Collections.IEnumerable Days {
			get { 
				return days;
			}
		}

		public void AddDay (DateTime day)
		{
			lock (days) {
				days.Add (day);
				days.Sort ();
				next = (DateTime) days [0];
				OnNextChanged ();
			}
		}

		public void RemoveDay (DateTime day)
		{
			lock (days) {
				days.Remove (day);
				next = days.Count == 0 ? DateTime.MinValue : (DateTime) days [0];
			}
		}
				
		/// <summary>
		/// For example, with dates Jan 1 and Jan 5, Weekly, and a firing on Jan 1, the list becomes
		/// Jan 5 and Jan 8 and Jan 5 is returned. A step equal to curr is not added back, and the
		/// earliest date must lie strictly before EndTime.
		/// </summary>
		protected override DateTime ComputeNext (DateTime curr)
		{
			lock (days) {
				days.Remove (curr);
				DateTime newTime = base.ComputeNext (curr);

				if (newTime != DateTime.MinValue && newTime != curr) {
					days.Add (newTime);
					days.Sort ();
				}

				if (days.Count == 0)
					return DateTime.MinValue;

				if (((DateTime) days [0]) < EndTime)
					return (DateTime) days [0];
				else
					return DateTime.MinValue;
			}
		}

		/// <summary>
		/// The dates are compared without regard to order: each of the other's dates must appear
		/// here, and both lists must be the same length.
		/// </summary>
		public override bool Equals (object o)
		{

			if (o == null)
				return false;

			Type t = o.GetType ();
			if (t != typeof (MultiDaySchedule))
				return false;

			MultiDaySchedule mds = o as MultiDaySchedule;

			bool baseEquals = (this.Name == mds.Name && this.RecurrenceType == mds.RecurrenceType && this.CustomFrequency == mds.CustomFrequency);
			if (!baseEquals)
				return false;
			
			int count =0;
			
			foreach (DateTime dt in mds.Days) {
				if (!this.days.Contains (dt))
					return false;
				
				count++;
			}
			
			return count == this.days.Count;
		}
		
		public override int GetHashCode ()
		{
			StringBuilder sb = new StringBuilder ();
			sb.AppendFormat ("{0}{1}{2}", this.Name, this.RecurrenceType, this.CustomFrequency);
			
			foreach (DateTime dt in this.days)
				sb.Append (dt);
			
			return sb.ToString ().GetHashCode ();
		}
	}
}
