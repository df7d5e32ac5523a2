/*
 * A blackout covering every moment that falls on one chosen weekday, as DateTime.DayOfWeek reports
 * it.
 */
using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class DayBlackout : IBlackout
	{
		private DayOfWeek day;

		public DayBlackout (DayOfWeek day)
		{
			this.day = day;
		}

		public DayOfWeek Day {
			get {
				return day;
			}
			set {
				day = value;
			}
		}

		public bool IsBlackedOut (DateTime time)
		{
			return (time.DayOfWeek == day);
		}
	}
}
