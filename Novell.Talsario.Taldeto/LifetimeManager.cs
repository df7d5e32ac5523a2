/*
 * Tracks objects by weak reference together with the time each was last renewed, and reports an
 * object alive only while it was renewed within Lifespan, one minute by default. All access to the
 * shared list happens under its lock. A maintenance schedule handler, hooked up when the class is
 * first used, drops entries whose objects were collected or whose renewal has lapsed.
 */
namespace Novell.Talsario.Taldeto {
using System;
using System.Collections;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Scheduling;

public class LifetimeManager {

	static public TimeSpan Lifespan;
	
	static private ArrayList items;
	
	public LifetimeManager () {
	}
	
	static LifetimeManager () {
		Lifespan = TimeSpan.FromMinutes (1);
		items = new ArrayList ();
		ScheduleManager.Instance.MaintenanceSchedule.Triggered += new EventHandler (OnCleanup);
	}

	private class LifetimeItem {
		public WeakReference Reference;
		public DateTime LastRenewal;
		public LifetimeItem (object o) {
			Reference = new WeakReference (o);
			LastRenewal = DateTime.Now;
		}
	}

	private static LifetimeItem FindItem (object o) {
		foreach (LifetimeItem item in items) {
			if (item.Reference.IsAlive && item.Reference.Target == o)
				return item;
		}
		return null;
	}

	/// <summary>
	/// With the one-minute default, an object renewed 45 seconds ago is alive and one renewed 90
	/// seconds ago is not; an object never renewed has no entry and counts as dead.
	/// </summary>
	private static bool IsAlive (LifetimeItem item) {
		if (item == null) {
			return false;
		}
		
		if (!item.Reference.IsAlive || item.Reference.Target == null) {
			return false;
		}
		
		if (DateTime.Now - item.LastRenewal <= Lifespan) {
			return true;
		}

		return false;
	}

	public static bool IsAlive (ZenMarshalByRefObject o) {
		bool result;
		lock (items) {
			LifetimeItem item = FindItem (o);
			result = IsAlive (item);
		}
		return result;
	}
	
	public static void Renew (ZenMarshalByRefObject o) {
		lock (items) {
			LifetimeItem item = FindItem (o);

			if (item == null) {
				item = new LifetimeItem (o);
				items.Add (item);
			} else {
				item.LastRenewal = DateTime.Now;
			}
		}
	}

	public static void Renew (ZenMarshalByRefObject [] objects) {
		lock (items) {
			// Calling the single-object Renew while already holding the lock works because Monitor
			// locks are reentrant, and the whole batch is renewed as one step.
			foreach (ZenMarshalByRefObject o in objects)
				Renew (o);
		}
	}

	// Every cleanup interval, remove stale entries
	private static void OnCleanup (object o, EventArgs args) {
		lock (items) {
			ArrayList removables = new ArrayList ();
			foreach (LifetimeItem item in items) {
				if (! IsAlive (item))
					removables.Add (item);
			}
			
			foreach (LifetimeItem item in removables)
				items.Remove (item);
		}
	}
}
}
