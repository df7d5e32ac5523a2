/*
 * Builds a SOAP client of the given SoapHttpClientProtocol subtype through its parameterless
 * constructor. Requests send the device ID and secret for any URI or auth type, encode in UTF-8,
 * and use the preference-driven proxy and timeout.
 */
using System;
using System.Net;
using System.Web.Services.Protocols;
using System.Text;

namespace Novell.Talsario.Taldeto {	
	public class SoapUtility {
		private class SoapCredentials : ICredentials {
			public SoapCredentials ()
			{
			}
			
			public NetworkCredential GetCredential (Uri uri, string authType)
			{
				return new NetworkCredential (PreferenceManager.GetDeviceID(), PreferenceManager.GetSecret());
			}
		}

		public static SoapHttpClientProtocol CreateProxy (string url, Type type)
		{		      
			SoapHttpClientProtocol soap_proxy = (SoapHttpClientProtocol) Activator.CreateInstance (type);
			soap_proxy.PreAuthenticate = true;
			soap_proxy.RequestEncoding = Encoding.UTF8;
			soap_proxy.ConnectionGroupName = "taldeto-soap";
			soap_proxy.Credentials = new SoapCredentials ();
			soap_proxy.Url = url;
			soap_proxy.Proxy = WebProxy.GetProxy ();
			// The preference is in seconds and the property in milliseconds: 30 becomes 30000.
			soap_proxy.Timeout = 1000 * PreferenceManager.GetInteger ("http-timeout");
			return soap_proxy;
		}
	}
}
