/*
 * Tests the scheduling classes inside the test process. Some tests compute next runs directly:
 * day-of-week windows, end times, blackouts and refresh recurrence. Others add schedules to the
 * running ScheduleManager and sleep so it can fire them. The static constructor registers the
 * preferences of the scheduling assembly, then starts the singleton manager, once for every test
 * in the class.
 */
using System;
using System.Linq;
using System.Threading;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Scheduling;
using Xunit;

namespace Taldeto.Tests
{
	public class ScheduleTests
	{
		static ScheduleManager Manager;

		static ScheduleTests ()
		{
			PreferenceManager.AutoregisterPreferences (typeof (ScheduleManager).Assembly);
			Manager = ScheduleManager.Instance;
			Manager.Start ();
		}

		[Fact]
		public void RepeatsInAWindowAcrossMidnightStayInTheWindow ()
		{
			DaysOfWeekSchedule s = new DaysOfWeekSchedule ("night");
			s.WeekDays = new DayOfWeek [] { DayOfWeek.Monday, DayOfWeek.Tuesday };
			s.StartTimeBound = TimeSpan.FromHours (22);
			// The window runs from 22:00 to 02:00 the next day, so it crosses midnight.
			s.EndTimeBound = TimeSpan.FromHours (2);
			s.RepeatFrequency = TimeSpan.FromHours (1);
			DateTime monday = new DateTime (2030, 1, 7);
			s.StartTime = monday.AddHours (23);
			// Each ComputeNext steps one hour from the last Next. From Monday 23:00 the runs are
			// 24, 25 and 26 (02:00, so the end bound counts), then Tuesday's window at 46 through
			// 50. Wednesday is not listed, so 190 is next Monday at 22:00 (7 × 24 + 22).
			foreach (int hours in new int [] { 24, 25, 26, 46, 47, 48, 49, 50, 190 }) {
				s.ComputeNext ();
				Assert.Equal (monday.AddHours (hours), s.Next);
			}
		}

		[Fact]
		public void AnEndedScheduleStaysEndedUnderAJanuaryBlackout ()
		{
			RecurringSchedule r = new RecurringSchedule ("ends");
			r.StartTime = new DateTime (2030, 6, 1);
			r.EndTime = new DateTime (2030, 6, 1, 12, 0, 0);
			r.AddBlackout (new MonthBlackout (1));
			r.ComputeNext ();
			// DateTime.MinValue stands for no next run, since the end time is already past the
			// start.
			Assert.Equal (DateTime.MinValue, r.Next);
		}

		[Fact]
		public void RefreshSettersKeepTheStartAndStepFromTheLastRun ()
		{
			RefreshSchedule r = new RefreshSchedule ("refresh");
			DateTime start = DateTime.Now.AddHours (1);
			r.StartTime = start;
			r.RecurrenceType = RecurrenceType.Custom;
			r.CustomFrequency = TimeSpan.FromHours (1);
			r.EndTime = start.AddDays (1);
			Assert.Equal (start, r.Next);
			r.Trigger ();
			// Changing the step after a run counts it from that run's time, start, not from now;
			// the result is start plus 2 hours.
			r.CustomFrequency = TimeSpan.FromHours (2);
			Assert.Equal (start.AddHours (2), r.Next);
		}

		[Fact]
		public void AOneShotWhoseHandlerThrowsFiresOnce ()
		{
			SimpleSchedule s = new SimpleSchedule ("throws");
			int fired = 0;
			// The handler throws on every call.
			s.Triggered += delegate { Interlocked.Increment (ref fired); throw new Exception ("handler"); };
			s.StartTime = DateTime.Now;
			Manager.AddSchedule (s);
			Thread.Sleep (1000);
			Assert.Equal (1, fired);
			// A one-shot fires once even when its handler throws, and it then leaves the manager.
			Assert.DoesNotContain (s, Manager.Schedules);
		}

		[Fact]
		public void AGlobalBlackoutMovesANextRunItCovers ()
		{
			RecurringSchedule r = new RecurringSchedule ("covered");
			DateTime start = DateTime.Now.AddSeconds (30);
			r.StartTime = start;
			Manager.AddSchedule (r);
			SimpleBlackout bo = new SimpleBlackout (DateTime.Now, TimeSpan.FromMinutes (1));
			// The blackout covers the first run at 30 seconds, which moves Next on one day.
			// Removing the blackout and the schedule leaves that moved value in place.
			Manager.AddBlackout (bo);
			Manager.RemoveBlackout (bo);
			Manager.RemoveSchedule (r);
			Assert.Equal (start.AddDays (1), r.Next);
		}

		[Fact]
		public void AMultiDayScheduleFiresOnTheDaysItHasNow ()
		{
			MultiDaySchedule m = new MultiDaySchedule ("days");
			int fired = 0;
			m.Triggered += delegate { Interlocked.Increment (ref fired); };
			m.AddDay (DateTime.Now.AddHours (1));
			Manager.AddSchedule (m);
			// A day added after the schedule joins the manager still fires, about a second later.
			m.AddDay (DateTime.Now.AddSeconds (1));
			Thread.Sleep (2500);
			Assert.Equal (1, fired);
			DateTime removed = DateTime.Now.AddSeconds (1);
			m.AddDay (removed);
			Thread.Sleep (300);
			// A day removed before its time never fires, so the count stays at 1.
			m.RemoveDay (removed);
			Thread.Sleep (1500);
			Manager.RemoveSchedule (m);
			Assert.Equal (1, fired);
		}
	}
}
