/*
 * A blackout covering every time whose month number, as DateTime.Month gives it from 1 to 12,
 * equals the stored month.
 */
using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class MonthBlackout : IBlackout
	{
		private int month;

		public MonthBlackout (int month)
		{
			this.month = month;
		}
				
		public int Month {
			get {
				return month;
			}
			set {
				month = value;
			}
		}		

		public bool IsBlackedOut (DateTime time)
		{
			return (time.Month == month);
		}
	}
}
