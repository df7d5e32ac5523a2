/*
 * Runs every schedule from one background thread, which does nothing until Start is called. The
 * loop waits on whichever schedule sorts first under ScheduleComparer, fires it when due, then
 * re-sorts or drops it. A ManualResetEvent is set by schedule and blackout changes and by each
 * registered schedule's NextChanged, so the waiting loop wakes, re-sorts and recomputes its wait.
 * The single instance also owns a sleep schedule and an hourly maintenance schedule.
 */
using System;
using System.Collections;
using System.Threading;
using log4net;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class ScheduleManager
	{
		/// <summary>
		/// A time is blacked out here if any child covers it. One shared instance is attached to
		/// each recurring schedule the manager holds, so a child added here applies to all of them.
		/// </summary>
		private class GlobalBlackout : IBlackout
		{
			private ArrayList children = new ArrayList ();

			public GlobalBlackout ()
			{
			}

			public void Add (IBlackout bo)
			{
				children.Add (bo);
			}

			public void Remove (IBlackout bo)
			{
				children.Remove (bo);
			}

			public bool IsBlackedOut (DateTime time)
			{
				foreach (IBlackout child in children)
					if (child.IsBlackedOut (time)) 
						return true;
				
				return false;
			}
		}

		private const int TriggerThreshold = 5;
		private static ScheduleManager manager;
		private Thread eventLoop;
		private SleepSchedule sleeper;
		private RecurringSchedule maintenance;
		/// <summary>
		/// A set event tells the loop to re-sort; a timeout means the first schedule has fallen
		/// due.
		/// </summary>
		private ManualResetEvent resetEvent = new ManualResetEvent (false);
		private ArrayList schedules = new ArrayList ();
		private ScheduleComparer comparer = new ScheduleComparer ();
		private GlobalBlackout gbo = new GlobalBlackout ();

		static readonly ILog log =
			LogManager.GetLogger (typeof (ScheduleManager));

		private ScheduleManager ()
		{
			eventLoop = new Thread (new ThreadStart (EventLoop));
			eventLoop.IsBackground = true;

			sleeper = new SleepSchedule ();			
			sleeper.Triggered += new EventHandler (OnSleepTriggered);
			AddSchedule (sleeper);
			
			maintenance = new RecurringSchedule ("Maintenance");
			// First due at construction time, then hourly; it is not counted by GetWakeupTime.
			maintenance.PreventsSleep = false;
			maintenance.StartTime = DateTime.Now;
			maintenance.RecurrenceType = RecurrenceType.Custom;
			maintenance.CustomFrequency = TimeSpan.FromHours (1);
			AddSchedule (maintenance);
		}

		public static ScheduleManager Instance {			
			get { 
				lock (typeof(ScheduleManager))
					if (manager == null)
						manager = new ScheduleManager ();

				return manager;
			}
		}

		public Schedule[] Schedules {
			get {
				return (Schedule[]) schedules.ToArray (typeof (Schedule));
			}
		}

		public SleepSchedule SleepSchedule {
			get {
				return sleeper;
			}
		}

		public Schedule MaintenanceSchedule {
			get {
				return maintenance;
			}
		}

		/// <summary>
		/// Returns MinValue for do not sleep and MaxValue when no schedule holds off sleep;
		/// otherwise it returns a wake time. Only the first schedule in list order that prevents
		/// sleep and lies in the future decides. With a threshold of 300 seconds and that schedule
		/// due in 10 minutes, the result is 5 minutes from now, while a schedule due in 2 minutes
		/// gives MinValue.
		/// </summary>
		public DateTime GetWakeupTime ()
		{
			foreach (Schedule s in Schedules) {
				if (!s.PreventsSleep || s.Next < DateTime.Now)
					continue;

				int wait = (int) (s.Next - DateTime.Now).TotalSeconds;

				// We don't want to go to sleep if we'll just wake up later.
				if (wait < PreferenceManager.GetInteger ("sleep-threshold"))
					return DateTime.MinValue;

				return s.Next.AddSeconds (-PreferenceManager.GetInteger ("sleep-threshold"));
			}
			
			return DateTime.MaxValue; // no schedules
		}

		private void OnSleepTriggered (object o, EventArgs args)
		{
			if (ShutdownManager.IsBlocked)
				return;

			if (GetWakeupTime () != DateTime.MinValue)
				ShutdownManager.Sleep (false);
		}

		public void Start ()
		{
			eventLoop.Start ();
		}

		public void AddBlackout (IBlackout bo)
		{
			gbo.Add (bo);
			// Next times the blackout covers are moved on, and the wake makes the loop re-sort the
			// list.
			lock (schedules) {
				foreach (Schedule s in schedules)
					if (s is RecurringSchedule)
						((RecurringSchedule) s).AdjustForBlackouts ();
				resetEvent.Set ();
			}
		}

		public void RemoveBlackout (IBlackout bo)
		{
			gbo.Remove (bo);
			lock (schedules)
				resetEvent.Set ();
		}

		public void AddSchedule (Schedule schedule)
		{
			lock (schedules) { 
				schedule.NextChanged += new EventHandler (ScheduleChanged);
				schedules.Add (schedule);

				// All schedules (implicitly) have the global blackouts.
				if (schedule is RecurringSchedule) {
					((RecurringSchedule) schedule).AddBlackout (gbo);
					((RecurringSchedule) schedule).AdjustForBlackouts ();
				}

				// Notify any threads waiting on an empty schedules list
				resetEvent.Set ();
			}
		}

		public void RemoveSchedule (Schedule schedule)
		{
			lock (schedules) {
				// Only a registered schedule is unhooked. The -= with a new delegate works because
				// delegates compare by target and method.
				if (!schedules.Contains (schedule))
					return;
				
				schedule.NextChanged -= new EventHandler (ScheduleChanged);
				schedules.Remove (schedule);

				if (schedule is RecurringSchedule)
					((RecurringSchedule)schedule).RemoveBlackout (gbo);

				resetEvent.Set ();
			}
		}
		
		private void EventLoop ()
		{
			while (true)
				try {
					WaitAndTrigger ();
				} catch (Exception e) {
					log.Info ("Exception from scheduler: " + e.ToString ());
				}
		}

		/// <summary>
		/// The wait is capped just under int.MaxValue milliseconds, the most WaitOne takes. An
		/// empty list gives -1 ms, which WaitOne treats as waiting until signaled.
		/// </summary>
		private TimeSpan GetWaitTime ()
		{
			lock (schedules) {
				if (schedules.Count > 0) {
					Schedule s = (Schedule) schedules [0];

					// DateTime.Subtract returns negative TimeSpan
					// if the result comes out as negative, but we
					// need to avoid that for ManualResetEvent.WaitOne.
					TimeSpan t = s.Next - DateTime.Now;
					if (t.TotalSeconds < 0)
						t = TimeSpan.FromSeconds (0);
					else if (t.TotalMilliseconds > int.MaxValue)
						t = TimeSpan.FromMilliseconds (int.MaxValue - 1e3); // wait a little less than 24.8 days

					return t;
				} else
					return TimeSpan.FromMilliseconds (-1);
			}
		}

		private Schedule WaitForSchedule ()
		{
			// Loop until we get a schedule to run
			while (true) {
				TimeSpan wait = GetWaitTime ();

				// True means a signal: clear it, re-sort and recompute the wait. False means the
				// wait ran out, so the first schedule is returned, including a far-off schedule
				// whose wait was capped.
				if (resetEvent.WaitOne (wait, false)) {
					resetEvent.Reset ();
					lock (schedules)
						schedules.Sort (comparer);
				} else {
					lock (schedules) { 
						if (schedules.Count > 0)
							return (Schedule) schedules [0];
					}
				}
			}
		}

		private void WaitAndTrigger ()
		{
			Schedule next = WaitForSchedule ();

			DateTime time = next.Next;
			// Due if it is within TriggerThreshold seconds or already past. Otherwise, as after
			// the capped 24.8-day wait for a schedule 40 days away, nothing fires and the loop
			// waits again.
			if ((time - DateTime.Now).TotalSeconds < TriggerThreshold || time < DateTime.Now) {
				// A failing handler is logged here, so the schedule is still moved on or removed
				// below.
				try {
					next.Trigger ();
				} catch (Exception e) {
					log.Info ("Exception from scheduler: " + e.ToString ());
				}

				// Either this wasn't a recurring schedule, or it's expired
				if (next.Next == DateTime.MinValue || next.Next <= time) {
					lock (schedules)
						schedules.Remove (next);
				} else {
					lock (schedules) {
						// Trigger may have raised NextChanged and set the event. Clearing it is
						// enough, because the sort below already takes that change in.
						resetEvent.Reset ();
						schedules.Sort (comparer);
					}
				}
			}
		}

		private void ScheduleChanged (object o, EventArgs args)
		{
			resetEvent.Set ();
		}
	}
}
