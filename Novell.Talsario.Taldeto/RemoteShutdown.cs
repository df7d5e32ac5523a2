/*
 * Remote entry point that forwards shutdown, restart and sleep requests, with the caller's force
 * flag, to ShutdownManager.
 */
using System;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	[RemoteServer(Location="IShutdown", Mode=System.Runtime.Remoting.WellKnownObjectMode.Singleton)]
	public class RemoteShutdown : MarshalByRefObject, Public.IShutdown {
                public RemoteShutdown ()
                {
                }
		
		public void Shutdown (bool force)
                {
			ShutdownManager.Shutdown (force);
		}

		public void Restart (bool force)
                {
			ShutdownManager.Restart (force);
		}

		public void Sleep (bool force)
                {
			ShutdownManager.Sleep (force);
		}

		public void DeviceShutdown (bool force)
                {
			// The delay is read from the device-shutdown-delay preference on every call, so a
			// changed value applies to the next request. DeviceRestart reads the same preference.
			int delay = PreferenceManager.GetInteger ("device-shutdown-delay");
			ShutdownManager.DeviceShutdown (force, delay);
		}

		public void DeviceRestart (bool force)
                {
			int delay = PreferenceManager.GetInteger ("device-shutdown-delay");
			ShutdownManager.DeviceRestart (force, delay);
		}

		public override object InitializeLifetimeService ()
                {
                        // Returning null gives this singleton a lease that never expires.
                        return null;
                }
	}
}
