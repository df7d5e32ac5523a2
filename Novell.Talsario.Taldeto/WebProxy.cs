using System.Net;

namespace Novell.Talsario.Taldeto {
	public sealed class WebProxy {
		public WebProxy() { }
		
		public static IWebProxy GetProxy ()
		{
			// Hack to keep GlobalProxySelection caches from containing an empty web proxy
			IWebProxy proxy = GlobalProxySelection.GetEmptyWebProxy();
			
			string url = PreferenceManager.GetString ("proxy-url");
			if (url != "") {
				string username = PreferenceManager.GetString ("proxy-username");
				string password = PreferenceManager.GetString ("proxy-password");
				ICredentials credentials = null;
				
				if (username != "")
					// Password is only set if username is set
					credentials = new NetworkCredential (username, password == "" ? null : password);
				
				// Local addresses bypass the proxy.
				proxy = new System.Net.WebProxy (url, true, null, credentials);
			}

			return proxy;
		}
	}
}
