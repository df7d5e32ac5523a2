/*
 * Defines three string preferences in the "Network" section under a localized "Proxy" category:
 * proxy URL, username and password. Each constructor only fills the inherited Preference fields.
 */
using System;
using System.Net;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	[Serializable]
	class ProxyUrlPref : Preference {
		public ProxyUrlPref ()
		{
			name = "proxy-url";
			section = "Network";

			description = GettextCatalog.GetString ("Proxy URL");
			category = GettextCatalog.GetString ("Proxy");
			type = typeof(string);

			System.Net.WebProxy sys_proxy = System.Net.WebProxy.GetDefaultProxy ();
			// The URL default comes from the system default proxy when the object is built. With
			// no system proxy address it is the empty string, which is also the default for
			// username and password.
			default_value = (sys_proxy.Address == null) ? "" : sys_proxy.Address.ToString () ;
		}
	}

	[Serializable]
	class ProxyUsernamePref : Preference {
		public ProxyUsernamePref ()
		{
			name = "proxy-username";
			section = "Network";

			description = GettextCatalog.GetString ("Proxy Username");
			category = GettextCatalog.GetString ("Proxy");
			type = typeof(string);
			default_value = "";
		}
	}

	[Serializable]
	class ProxyPasswordPref : Preference {
		public ProxyPasswordPref ()
		{
			name = "proxy-password";
			section = "Network";

			description = GettextCatalog.GetString ("Proxy Password");
			category = GettextCatalog.GetString ("Proxy");
			// Only the password ties reading to the "superuser" privilege.
			getPrivilege = "superuser";
			type = typeof(string);
			default_value = "";
		}
	}
}
