/* -*- Mode: C#; tab-width: 8; indent-tabs-mode: t; c-basic-offset: 8 -*- */


using System;
using Mono.Unix.Native;

using log4net;

namespace Novell.Talsario.Taldeto 
{
	/// <summary>
	/// Order is significant: Shutdown is 0, which ShutdownManager treats as no pending request.
	/// </summary>
	public enum ShutdownType {
		Shutdown,
		Restart,
		Sleep,
		DeviceShutdown,
		DeviceRestart
	}

	public delegate void ShutdownHandler (ShutdownType type);

	public class MainClass
	{
		static readonly ILog log = LogManager.GetLogger (typeof (MainClass));

		/// <summary>
		/// Runs the daemon; Run ends the process itself. A failure during start-up is logged and
		/// ends it with status 1.
		/// </summary>
		public static void Main (string [] args)
		{
			try {
				Daemon.Run (args);
			} catch (Exception e) {
				log.Fatal ("Daemon failed to start", e);
				Console.Error.WriteLine ("taldeto: " + e.Message);
				Stdlib.exit (1);
			}
		}
	}
}
