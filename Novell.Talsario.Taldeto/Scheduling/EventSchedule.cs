/*
 * A named schedule that also carries an event name; its Next and Previous always report
 * DateTime.MinValue, whatever has happened to it.
 */
using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	public class EventSchedule : Schedule
	{
		private string eventName;

		public EventSchedule (string name) : base (name)
		{
		}

		public override DateTime Next {			
			get {
				return DateTime.MinValue;
			}
		}

		public override DateTime Previous {		
			get {
				return DateTime.MinValue;
			}
		}

		public string EventName {
			get {
				return eventName;
			}
			set {
				eventName = value;
			}
		}
	}
}
