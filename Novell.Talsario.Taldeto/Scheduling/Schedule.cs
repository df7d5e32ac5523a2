/*
 * Defines timed schedules. The abstract Schedule carries a name, opaque data and Triggered and
 * NextChanged events, and subclasses supply the Previous and Next times. SimpleSchedule fires once
 * at StartTime, and DelaySchedule picks that time at random within the configured delay.
 * ScheduleComparer orders schedules by Next, so the soonest sorts first. Trigger passes
 * ScheduleData to Triggered handlers inside a ScheduleEventArgs.
 */
using System;
using System.Collections;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto.Scheduling {

	internal class ScheduleComparer : IComparer {
                public ScheduleComparer ()
                {
                }
		public int Compare (object a, object b)
                {
			// Sorts ascending by Next. Both arguments must be Schedule instances, or the casts
			// throw InvalidCastException.
			return ((Schedule) a).Next.CompareTo (((Schedule) b).Next);
		}
	}

	public class ScheduleEventArgs : EventArgs {
		private object data;
		public ScheduleEventArgs (object d)
                {
			data = d;
		}

		public object Data {
			get {return data;}
			set {data = value;}
		}
	}

	public abstract class Schedule {
		protected string name;
		private object scheduleData;
		
		public Schedule (string name)
                {
			this.name = name;
		}
		
		public string Name {
			get {return name;}
			set {name = value;}
		}

		protected bool preventsSleep = true;
		public bool PreventsSleep {
			get { return preventsSleep; }
			set { preventsSleep = value; }
		}

		public object ScheduleData {
			get {return scheduleData;}
			set {scheduleData = value;}
		}

		public abstract DateTime Previous { get; }
		public abstract DateTime Next { get; }
		
		public event EventHandler Triggered;
		public event EventHandler NextChanged;

		public virtual void Trigger ()
                {
			if (Triggered != null) {
				Triggered (this, new ScheduleEventArgs (scheduleData));
			}
		}
		
		protected void OnNextChanged ()
                {
			if (NextChanged != null) {
				NextChanged (this, new EventArgs ());
			}
		}
	}

	public class SimpleSchedule : Schedule {
		protected DateTime next;
		protected DateTime prev;

		public SimpleSchedule (string name) : base (name)
                {
		}

		public override DateTime Previous {
			get {return prev;}
		}

		public override DateTime Next {
			get {return next;}
		}

		public DateTime StartTime {
			get {return next;}
			set {next = value;}
		}

		public override void Trigger ()
                {
			// Next moves into Previous and is reset to DateTime.MinValue before the handlers run,
			// so they already see the schedule as spent.
			prev = next;
			next = DateTime.MinValue;
			base.Trigger ();
		}


		public override bool Equals (object o)
                {
			SimpleSchedule ss = o as SimpleSchedule;

			// Equality uses Name only, so two schedules with different times but the same name are
			// equal. GetHashCode hashes the same name to stay consistent with this.
			return ss != null && Name == ss.Name;
		}

		public override int GetHashCode ()
                {
			// Formatting turns a null Name into an empty string, so a null name hashes without
			// throwing.
			string s = String.Format ("{0}", Name);
			return s.GetHashCode ();
		}
	}

	public class DelaySchedule : SimpleSchedule {
		public DelaySchedule (string name) : base (name)
                {
			Random r = new Random ();

			// NextDouble returns a value in [0, 1), so the start falls between now and now plus
			// the delay preference. With the default of 900 seconds and a draw of 0.5, it is 450
			// seconds from now.
			StartTime = DateTime.Now +
				TimeSpan.FromSeconds (r.NextDouble () *
						      PreferenceManager.GetInteger ("delay"));
		}
	}

	[Serializable]
	internal class DelayPref : Preference {
		public DelayPref ()
                {
			name = "delay";
			section = "Server";
			description = GettextCatalog.GetString ("How long before sending delayed actions, in seconds");
			category = GettextCatalog.GetString ("Server");
			type = typeof (int);
			// 15 * 60 = 900 seconds, which is fifteen minutes.
			default_value = 15 * 60;
		}
	}
}
