/*
 * Stops, restarts or puts the daemon to sleep, and shuts down or reboots the host device. Callers
 * hold off a shutdown with Block and Allow. A request made while blocked is stored as pending and
 * replayed when the last Allow brings the counter to zero. Once a shutdown goes ahead, the
 * ShuttingDown handlers run and the sleep-data table is written to disk. The type then decides how
 * it ends: re-exec the daemon binary, pulse ResetEvent for waiters, or also start /sbin/shutdown.
 * All fields are static and shared by every caller.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using Mono.Unix.Native;
using log4net;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Scheduling;

namespace Novell.Talsario.Taldeto {
	public class ShutdownManager {
		private static readonly ILog log = LogManager.GetLogger(typeof(ShutdownManager));

		/// <summary>
		/// Created empty by WriteSleepFile when a Sleep starts, before any handler runs.
		/// </summary>
		static readonly string sleepFile = "/var/run/taldeto/taldeto.sleeping";
		static readonly string sleepDataPath = "/var/lib/taldeto/sleep-data";
		/// <summary>
		/// Written whole to sleepDataPath on each shutdown and replaced by LoadSleepData. Callers
		/// that took the IDictionary from SleepData before a load still hold the old table.
		/// </summary>
		static Hashtable sleepData = new Hashtable ();
		
		public static IDictionary SleepData {
			get {
				return sleepData;
			}
		}
		
		// Non-zero if the shutdown is blocked
		static int counter = 0;
		
		// non-zero if a shutdown is pending
		static ShutdownType pending;

		static bool shutting_down;

		public static bool IsBlocked {
			get { return counter > 0; }
		}

		/// <summary>
		/// Starts unsignaled and is set by Pulse for Shutdown and both device types. Restart and
		/// Sleep exec a new image instead.
		/// </summary>
		static ManualResetEvent resetEvent = new ManualResetEvent (false);

		[DllImport ("libc", CharSet=CharSet.Ansi)]
		static extern int execv (string cmd, string [] args);

		[DllImport ("libc", CharSet=CharSet.Ansi)]
		static extern int unsetenv (string name);

		[DllImport ("libc", CharSet=CharSet.Ansi)]
		static extern int getdtablesize ();

		public static ManualResetEvent ResetEvent {
			get { return resetEvent; }
		}

		static ArrayList handlers = new ArrayList ();

		/// <summary>
		/// Each new handler is inserted at the front, so handlers run in reverse order of
		/// subscription.
		/// </summary>
		public static event ShutdownHandler ShuttingDown {
			add {	      
				lock (handlers) {
					handlers.Insert (0, value);
				}
			}
			remove {
				lock (handlers) {
					handlers.Remove (value);
				}
			}
		}

		/// <summary>
		/// FileMode.Create truncates the file before writing. A serialization failure is only
		/// logged, not thrown.
		/// </summary>
		static void SaveSleepData ()
		{
			using (FileStream file = File.Open (sleepDataPath, FileMode.Create))
			{
				BinaryFormatter formatter = new BinaryFormatter ();
				try {
					formatter.Serialize (file, sleepData);
				} catch (Exception e) {
					log.Error ("Failed to save sleep data: " + e.Message, e);
				}
			}
		}

		/// <summary>
		/// A missing file or a deserialization error gives an empty table instead of an exception.
		/// </summary>
		public static void LoadSleepData ()
		{
			if (!File.Exists (sleepDataPath))
			{
				sleepData = new Hashtable ();
				return;
			}

			using (FileStream file = File.Open (sleepDataPath, FileMode.Open))
			{
				BinaryFormatter formatter = new BinaryFormatter ();
				try {
					sleepData = (Hashtable) formatter.Deserialize (file);
				} catch (Exception e) {
					log.Error ("Failed to load sleep data: " + e.Message, e);
					sleepData = new Hashtable ();
				}
			}
		}

		// Prevent a shutdown until Allow() is called
		public static void Block ()
		{
			if (shutting_down)
				log.Error ("Attempting to block shutdown while shutdown already in progress");
			// During a shutdown in progress the counter still rises; the call is only logged.
			counter ++;
		}

		// Allow a blocked shutdown to continue
		public static void Allow ()
		{
			if (counter <= 0)
				throw new InvalidOperationException (GettextCatalog.GetString ("Shutdown is not blocked"));

			counter --;
			// Replays the stored type with force false and timeout 0, whatever timeout the
			// deferred call passed.
			if (counter == 0 && pending != 0)
				StartShutdownInternal (pending, false, 0);
		}

		static void Pulse ()
		{
			resetEvent.Set ();
		}

		/// <summary>
		/// Drops every "--sleep-resume" and keeps the other arguments in order. Both Restart and
		/// Sleep pass the result to execv.
		/// </summary>
		static string [] GetRestartArguments ()
		{
			ArrayList args = new ArrayList ();
			
			// Remove --sleep-resume Arguments
			foreach (string arg in Environment.GetCommandLineArgs ())
				if (arg != "--sleep-resume")
					args.Add (arg);
			
			return (string []) args.ToArray (typeof (string));
		}
		
		static void WriteSleepFile ()
		{
			using (File.Open (sleepFile, FileMode.Create))
			{
				// Do nothing
			}
			// Mode 0644: owner read-write, group and others read-only.
			Syscall.chmod (sleepFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
		}

		static void StartShutdownInternal (ShutdownType type, bool force, int timeout)
		{			
			// A blocked request only records its type, and a later request overwrites an earlier
			// pending one. force skips this check and the in-progress check below.
			if (counter > 0 && !force) {
				pending = type;
				return;
			}

			if (shutting_down && !force) {
				log.Error ("Shutdown requested while shutdown already in progress.");
				return;
			}

			shutting_down = true;

			switch (type)
			{
			case ShutdownType.Shutdown:
				log.Warn ("Preparing to shut down...");
				break;
			case ShutdownType.Restart:
				log.Warn ("Preparing to restart..."); 
				break;
			case ShutdownType.Sleep:
				WriteSleepFile ();
				log.Warn ("Preparing to sleep...");
				break;
			case ShutdownType.DeviceShutdown:
				log.Warn ("Preparing to shut down device...");
				break;
			case ShutdownType.DeviceRestart:
				log.Warn ("Preparing to restart device...");
				break;
			}
			
			// Iterates a copy because a handler may unsubscribe itself while it runs, as
			// TcpWebServer.Stop does. A handler's exception is logged and the remaining handlers
			// still run.
			ArrayList handlers = (ArrayList)ShutdownManager.handlers.Clone ();
			foreach (ShutdownHandler handler in handlers) {
				try {
					handler (type);
				} catch (Exception e) {
					log.Error (String.Format ("Unhandled exception in ShutdownHandler: {0}", e));
				}
			}
			
			// Give preferences and scheduler a chance to save their state
			SaveSleepData ();

			// MinValue or MaxValue means there is no wakeup time; both Sleep branches test for
			// these before using the value.
			DateTime sleepUntil = ScheduleManager.Instance.GetWakeupTime ();
			
			switch (type)
			{
			case ShutdownType.Shutdown:
				log.Warn ("Shutting down daemon...");
				break;
			case ShutdownType.Restart:
				log.Warn ("Restarting daemon...");
				break;
			case ShutdownType.Sleep:
				if (sleepUntil != DateTime.MinValue && sleepUntil != DateTime.MaxValue)
					log.Warn ("Going to sleep, waking up at " + sleepUntil);
				else
					log.Warn ("Going to sleep...");
				break;
			case ShutdownType.DeviceShutdown:
				log.Warn ("Shutting down the device...");
				break;
			case ShutdownType.DeviceRestart:
				log.Warn ("Restarting the device...");
				break;
			}
	
			switch (type)
			{
			case ShutdownType.Restart:
				// set close-on-exec on all but 0 (stdin), 1 (stdout), 2 (stderr)
				for (int i=3; i<getdtablesize (); i++)
					Syscall.fcntl (i, FcntlCommand.F_SETFD, 1);

				// Logging is shut down before execv because the process image is about to be
				// replaced.
				if (Log.LoggerRepository != null)
					Log.LoggerRepository.Shutdown ();
				
				unsetenv ("TALDETO_RUNNING");
				// On success execv does not return; the new daemon starts with the filtered
				// arguments.
				execv ("/usr/sbin/taldeto", GetRestartArguments ());
				break;
			case ShutdownType.Sleep:
				ArrayList args = new ArrayList (GetRestartArguments ());
				args.Add ("--sleep");
				
				if (sleepUntil != DateTime.MinValue && sleepUntil != DateTime.MaxValue)
					args.Add (((int)(sleepUntil - DateTime.Now).TotalSeconds).ToString ());
				if (Log.LoggerRepository != null)
					Log.LoggerRepository.Shutdown ();
				execv ("/usr/sbin/taldeto", (string []) args.ToArray (typeof (string)));
				break;
			case ShutdownType.Shutdown:
				Pulse ();
				break;
			case ShutdownType.DeviceShutdown:
				// Shutdown the device
				Process.Start ("/sbin/shutdown", "-h +" + timeout);
				// Take the daemon down too
				Pulse ();
				break;
			case ShutdownType.DeviceRestart:
				// Restart the device
				Process.Start ("/sbin/shutdown", "-r +" + timeout);
				// Take the daemon down too
				Pulse ();
				break;
			}
		}

		public static void Sleep (bool force)
		{
			StartShutdownInternal (ShutdownType.Sleep, force, 0);
		}

		public static void Shutdown (bool force)
		{
			StartShutdownInternal (ShutdownType.Shutdown, force, 0);
		}

		public static void Restart (bool force)
		{
			StartShutdownInternal (ShutdownType.Restart, force, 0);
		}

		public static void DeviceShutdown (bool force, int timeout)
		{
			StartShutdownInternal (ShutdownType.DeviceShutdown, force, timeout);
		}

		public static void DeviceRestart (bool force, int timeout)
		{
			StartShutdownInternal (ShutdownType.DeviceRestart, force, timeout);
		}
	}
}
