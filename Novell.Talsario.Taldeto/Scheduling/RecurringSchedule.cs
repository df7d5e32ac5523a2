/*
 * Base for schedules that fire repeatedly. Next starts at StartTime, and each Trigger moves it
 * forward one RecurrenceType step at a time, passing over times already gone and times any
 * attached blackout covers. Subclasses supply the step by overriding ComputeNext(DateTime) and may
 * set the protected prev and next directly. MinValue in Next means the schedule has ended.
 */
using System;
using System.Collections;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class RecurringSchedule : Schedule
	{
		private RecurrenceType recurType;
		private TimeSpan customFreq;
		protected DateTime prev = DateTime.MinValue;
		protected DateTime next = DateTime.MinValue;
		private ArrayList blackouts = new ArrayList ();
		private DateTime endTime = DateTime.MaxValue;

		public RecurringSchedule (string name) : base (name)
		{
		}

		public override DateTime Previous {
			get {
				lock (this)
					return prev;
			}
		}

		public override DateTime Next {
			get {
				lock (this)
					return next;
			}
		}

		public DateTime StartTime {
			get {
				return next;
			}
			// Settable only before the first firing; once prev holds a real time, the setter
			// throws.
			set {
				if (!prev.Equals (DateTime.MinValue))
					throw new ZenException (GettextCatalog.GetString ("Cannot change start time after schedule is running"), new object [0]);

				lock (this)
					next = value;
			}
		}

		public virtual DateTime EndTime {
			get {
				return endTime;
			}
			set {
				lock (this)
					endTime = value;
			}
		}

		public virtual RecurrenceType RecurrenceType {
			get {
				return recurType;
			}
			set {
				lock (this)
					recurType = value;
			}
		}

		public virtual TimeSpan CustomFrequency {
			get {
				return customFreq;
			}
			set {
				lock (this)
					customFreq = value;
			}
		}

		public IBlackout[] Blackouts {
			get {
				lock (blackouts)
					return (IBlackout[]) blackouts.ToArray (typeof (IBlackout));
			}
		}

		/// <summary>
		/// Under the lock, the time being fired becomes Previous and Next is advanced, so the base
		/// trigger already runs with the new Next.
		/// </summary>
		public override void Trigger ()
		{
			lock (this) {
				prev = next;
				ComputeNext ();
			}

			base.Trigger ();
		}

		public void AddBlackout (IBlackout bo)
		{
			lock (blackouts)
				blackouts.Add (bo);
		}

		public void RemoveBlackout (IBlackout bo)
		{
			lock (blackouts)
				blackouts.Remove (bo);
		}

		private bool IsBlackedOut (DateTime time)
		{
			lock (blackouts) {
				foreach (IBlackout bo in blackouts)
					if (bo.IsBlackedOut (time))
						return true;
			}

			return false;
		}

		public void AdjustForBlackouts ()
		{
			if (IsBlackedOut (next))
				ComputeNext ();
		}

		public void ComputeNext ()
		{
			DateTime now = DateTime.Now;
			prev = next;
			DateTime newNext = next;

			if (next.Year == DateTime.MinValue.Year) {
				next = DateTime.MinValue;
				return;
			}

			// Steps from the old Next until it reaches a future time that no blackout covers, or
			// MinValue. For example, hourly from 8:00 with the clock at 10:30 passes 9:00 and
			// 10:00 and settles on 11:00, or on 12:00 if 11:00 is blacked out.
			while (true) {
				newNext = ComputeNext (newNext);

				// A step that lands back on the old Next, as a zero Custom frequency does, ends
				// the schedule rather than looping forever.
				if (newNext == next)
					newNext = DateTime.MinValue;

				// Skip times that have already passed
				if (newNext != DateTime.MinValue && newNext < now)
					continue;

				if (newNext == DateTime.MinValue || !IsBlackedOut (newNext))
					break;
			}

			next = newNext;

			if (prev != next)
				OnNextChanged ();
		}

		/// <summary>
		/// Takes one step per RecurrenceType. Monthly uses AddMonths, so Jan 31 gives Feb 28 or 29
		/// and later steps keep that day. An unknown type, or a step past EndTime, yields MinValue.
		/// </summary>
		protected virtual DateTime ComputeNext (DateTime current)
		{
			DateTime result;

			switch (recurType) {
			case RecurrenceType.Daily:
				result = current.AddDays (1);
				break;
			case RecurrenceType.Weekly:
				result = current.AddDays (7);
				break;
			case RecurrenceType.Biweekly:
				result = current.AddDays (14);
				break;
			case RecurrenceType.Monthly:
				result = current.AddMonths (1);
				break;
			case RecurrenceType.Yearly:
				result = current.AddYears (1);
				break;
			case RecurrenceType.Custom:
				result = current.Add (customFreq);
				break;
			default:
				result = DateTime.MinValue;
				break;
			}

			if (result > endTime)
				return DateTime.MinValue;

			return result;
		}

		/// <summary>
		/// The exact-type check means a subclass instance never equals a plain RecurringSchedule.
		/// Times and blackouts are not compared.
		/// </summary>
		public override bool Equals (object o)
		{
			if (o == null)
				return false;

			Type t = o.GetType ();
			if (t != typeof (RecurringSchedule))
				return false;

			RecurringSchedule rs = o as RecurringSchedule;

			return (this.Name == rs.Name && this.RecurrenceType == rs.RecurrenceType &&
				this.CustomFrequency == rs.CustomFrequency);
		}

		public override int GetHashCode ()
		{
			string s = string.Format ("{0}{1}{2}", this.Name, this.RecurrenceType, this.CustomFrequency);

			return s.GetHashCode ();
		}
	}
}
