/*
 * Exposes the scheduler's schedules to callers as IScheduleManager. Schedules copies the name,
 * next and previous time of each schedule held by ScheduleManager.Instance into ScheduleInfo
 * values, then appends every entry registered through the static AddExtraSchedule list, which all
 * instances share.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	[RemoteServer (Location = "IScheduleManager", Mode = WellKnownObjectMode.Singleton)]
	public class RemoteScheduleManager : MarshalByRefObject, IScheduleManager
	{
		private static ArrayList extras = new ArrayList ();

		public RemoteScheduleManager ()
		{
		}

		public ScheduleInfo[] Schedules {
			get {
				return GetScheduleInfo (Scheduling.ScheduleManager.Instance.Schedules);
			}
		}

		public static void AddExtraSchedule (ScheduleInfo info)
		{
			extras.Add (info);
		}

		public static void RemoveExtraSchedule (ScheduleInfo info)
		{
			extras.Remove (info);
		}

		private static ScheduleInfo[] GetScheduleInfo (Taldeto.Scheduling.Schedule[] schedules)
		{
			ArrayList retval = new ArrayList ();

			foreach (Taldeto.Scheduling.Schedule s in schedules) {
				// ScheduleInfo is a struct here, so each pass fills a fresh value and the result
				// holds copies, not live schedules.
				ScheduleInfo info;
				info.Next = s.Next;
				info.Previous = s.Previous;
				info.Name = s.Name;
				retval.Add (info);
			}

			retval.AddRange (extras);
				
			return (ScheduleInfo[]) retval.ToArray (typeof (ScheduleInfo));
		}
	}
}
