/*
 * Reports whether the daemon is refreshing and waits for it to finish; IsRefreshing activates a
 * new IServiceManager on each read, so every two-second poll activates it again.
 */
using System;
using System.Threading;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Rug {
	public static class DaemonHelper {
		public static bool IsRefreshing {
			get {
				IServiceManager serviceManager = (IServiceManager)RemotingUtility.Activate ("IServiceManager", typeof (IServiceManager));
				return serviceManager.IsRefreshing;
			}
		}

		public static void WaitForRefresh () {
			if (IsRefreshing) {
				Console.WriteLine ("Waiting for refresh to complete...");
				while (IsRefreshing) {
					Thread.Sleep(2000);
				}
				Console.WriteLine ("Done");
			}
		}
	}
}
