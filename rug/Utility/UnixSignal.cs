using System;
using System.Threading;
using Mono.Unix.Native;

namespace Novell.Talsario.Utility {
	/// <summary>
	/// Calls a handler on a background thread each time a signal arrives, on top of
	/// Mono.Unix.UnixSignal.
	/// </summary>
	internal static class UnixSignal {

		/// <summary>
		/// The returned restorer stops the handling and gives the signal back its earlier
		/// disposition.
		/// </summary>
		public static SignalRestorer RegisterHandler (Signum signal, SignalHandler handler)
		{
			Mono.Unix.UnixSignal sig = new Mono.Unix.UnixSignal (signal);
			bool restored = false;

			Thread thread = new Thread (delegate () {
				try {
					while (! restored) {
						// The timeout lets the thread notice a restore.
						if (sig.WaitOne (500, false)) {
							sig.Reset ();
							handler (signal);
						}
					}
				} catch (ObjectDisposedException) {
				}
			});
			thread.IsBackground = true;
			thread.Start ();

			return delegate () {
				restored = true;
				sig.Dispose ();
			};
		}
	}
}
