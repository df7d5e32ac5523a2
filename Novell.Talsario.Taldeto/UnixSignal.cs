/* -*- Mode: C#; tab-width: 8; indent-tabs-mode: t; c-basic-offset: 8 -*- */

using System;
using System.Collections;
using System.Runtime.InteropServices;
using Mono.Unix.Native;
using log4net;

namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// Routes Unix signals to managed handlers through one native callback, and blocks or unblocks
	/// single signals for the calling thread.
	/// </summary>
	public class UnixSignal {
		static readonly ILog log = LogManager.GetLogger (typeof (UnixSignal));
		
		[DllImport ("zmdutil", CharSet=CharSet.Ansi)]
		private static extern void taldeto_signal_handler_start (SignalHandler handler);

		[DllImport ("zmdutil", CharSet=CharSet.Ansi)]
		private static extern void taldeto_signal_handle (Signum sig);

		[DllImport ("zmdutil", CharSet=CharSet.Ansi)]
		private static extern void taldeto_signal_unhandle (Signum sig);

		[DllImport ("libc", CharSet=CharSet.Ansi)]
		private static extern int sigemptyset (IntPtr sigs);

		[DllImport ("libc", CharSet=CharSet.Ansi)]
		private static extern int sigaddset (IntPtr sigs, int sig);

		[DllImport ("libpthread.so.0", CharSet=CharSet.Ansi)]
		private static extern int pthread_sigmask (int how, IntPtr mask, IntPtr oldmask);

		/// <summary>
		/// Kept in a static field so the delegate handed to native code stays reachable for the
		/// life of the process.
		/// </summary>
		static SignalHandler handlerRef;
		static Hashtable handlers = new Hashtable ();

		static UnixSignal ()
		{
			handlerRef = new SignalHandler (InternalHandler);
			taldeto_signal_handler_start (handlerRef);
		}

		static void InternalHandler (Signum sig)
		{
			try {
				// Signals without a registered handler are ignored, and handler exceptions are
				// logged so they do not leave the callback.
				if (sig > 0 && handlers [sig] != null) {
					SignalHandler handler = (SignalHandler)handlers [sig];
					handler (sig);
				}
			} catch (Exception e) {
				log.Error ("Exception in signal handler: " + e.Message, e);
			}
		}
		
		/// <summary>
		/// Registering again for the same signal replaces the earlier handler.
		/// </summary>
		public static void RegisterHandler (Signum signal, SignalHandler handler)
		{
			handlers [signal] = handler;
			taldeto_signal_handle (signal);
		}

		public static void Block (Signum sig)
		{
			// The 16384-byte buffer is larger than a glibc sigset_t. sigemptyset and sigaddset
			// fill it, and pthread_sigmask changes only the calling thread's mask.
			IntPtr mask = Stdlib.malloc (sizeof (uint) * 4096);
			sigemptyset (mask);
			sigaddset (mask, (int) sig);
			pthread_sigmask (0 /*SIG_BLOCK*/, mask, IntPtr.Zero);
			Stdlib.free (mask);
		}

		public static void Unblock (Signum sig)
		{
			IntPtr mask = Stdlib.malloc (sizeof (uint) * 4096);
			sigemptyset (mask);
			sigaddset (mask, (int) sig);
			// Same single-signal mask as Block, with how 1 removing the signal from the thread's
			// blocked set.
			pthread_sigmask (1 /*SIG_UNBLOCK*/, mask, IntPtr.Zero);
			Stdlib.free (mask);
		}
	}
}
