/*
 * Serves a remotable health report and a memory watchdog. Ping returns the start time, version,
 * modules, target, RSS and network state, plus a static name/value table that other code edits
 * through AddProperty and RemoveProperty. After BeginMonitoring, each maintenance trigger reads
 * the RSS and puts the daemon to sleep when it is above ShutdownThreshold.
 */
using System;
using System.Collections;
using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Scheduling;

using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto {
	[RemoteServer (Location="IDaemonHealth", Mode=System.Runtime.Remoting.
		WellKnownObjectMode.Singleton)]
	public class DaemonHealth : MarshalByRefObject, IDaemonHealth
	{	
        static readonly ILog log = LogManager.GetLogger(typeof(DaemonHealth));

		/// <summary>
		/// Compared with RssSize, which is in kB.
		/// </summary>
		const long ShutdownThreshold = 256000;
		
		static Hashtable props;
		static DateTime start;

		static DaemonHealth ()
		{
			props = new Hashtable ();

			// When TALDETO_RUNNING is set, it is read as Unix time in seconds and used as the
			// start time instead of now.
			string zmdrun = Environment.GetEnvironmentVariable ("TALDETO_RUNNING");
			if (zmdrun != null) {
				start = NativeConvert.ToDateTime (Int32.Parse (zmdrun));
			} else {
				start = DateTime.Now;
			}
		}
							
		[Privilege ("view")]		
		public DaemonInfo Ping ()
		{
			DaemonInfo info;

			info.Started = start;
			info.Version = String.Format ("TALDETO {0}, Copyright (C) 2006 Novell, Inc.", BuildConfig.VERSION);
			info.Modules = ModuleLoader.Modules;
			info.Properties = props;
			info.Target = DaemonProperties.Target;
			info.RssSize = DaemonProperties.RssSize;
			info.IsNetworkConnected = NetworkStatus.IsNetworkConnected;
			info.MonoVersion = DaemonProperties.MonoVersion;

			return info;
		}

		public void CleanCache ()
		{
			WebCache.Expire ();
		}

		public static void AddProperty (string name, string value)
		{
			// An existing name is overwritten.
			props [name] = value;
		}

		public static void RemoveProperty (string name)
		{
			props.Remove (name);
		}

		public static void BeginMonitoring ()
		{
			// Each call adds another subscription.
			ScheduleManager.Instance.MaintenanceSchedule.Triggered += OnMaintenanceTriggered;
		}
		
		static void OnMaintenanceTriggered (object o, EventArgs args)
		{
			// Cache the syscall
			long rss = DaemonProperties.RssSize;

            log.Info(String.Format("Current RSS size is {0} KB", rss));

			// Go to sleep when we reach a critical point (256 MB)
			if (rss > ShutdownThreshold) {
				log.Info ("Putting daemon to sleep due to excessive memory usage");
				ShutdownManager.Sleep (false);
			}
		}
	}
}
