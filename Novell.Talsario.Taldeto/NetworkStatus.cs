using System;
using System.Net.NetworkInformation;

namespace Novell.Talsario.Taldeto {
	public class NetworkStatus {
		/// <summary>
		/// True when an interface other than loopback is up.
		/// </summary>
		public static bool IsNetworkConnected {
			get {
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces ()) {
					if (ni.OperationalStatus == OperationalStatus.Up &&
					    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
						return true;
				}
				return false;
			}
		}
	}
}
