/*
 * Exposes SOAP web methods, each gated by a privilege attribute: a ping for liveness checks, a
 * refresh of the first "talsario" service or of named capabilities on it, and device shutdown or
 * restart. Shutdown and restart take their delay from a stored preference. ModuleInit supplies the
 * module's name, vendor, description and license.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Remote
{
	[Module]
	public class Server
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof (Server));

		[WebMethod]
		[Privilege("view")]		// allow users w/ read access to ping
		public string Ping ()
		{
			return "pong";
		}

		[WebMethod]
		[Privilege("superuser")]
		public void RefreshService (string id, string [] capabilities)
		{
			ServiceType zdm = ServiceManager.LookupServiceType ("talsario");

			Service zenService = null;
			// Only the first service whose type matches "talsario" is used.
			foreach (Service service in ServiceManager.Services) {
				if (service.ServiceType.Equals (zdm) == true) {
					zenService = service;
					break;
				}
			}


			// Any failure here, including a missing service, is logged and then rethrown with a
			// bare throw so the caller sees the original exception.
			try {
				if (zenService == null) {
					throw new ZenException ("No service of type 'talsario' was found.");
				}

				// An empty array refreshes the whole service, while named capabilities are
				// refreshed one by one.
				if (capabilities.Length == 0) {
					ServiceManager.Refresh (zenService);
				} else {
					ZenService zdmService = zenService as ZenService;
					if (zdmService == null) {
						throw new ZenException ("Service '{0}' is not a TalsaRio service", zenService.Name);
					}

					foreach (string capid in capabilities) {
						Progress p = zdmService.Refresh (capid);
						if (p == null) {
							throw new ZenException ("Cannot refresh capability '{0}', because it was not found.", capid);
						}
						// Waiting on each refresh runs the capabilities one after another, and the
						// method returns only after all have stopped.
						p.WaitForStop ();
					}
				}
			} catch (Exception ex) {
				log.Error (new LogMessage ("Novell.Talsario.Taldeto.DEVICE_REFRESH_ERROR"), ex);
				throw;
			}
			log.Info (new LogMessage ("Novell.Talsario.Taldeto.DEVICE_REFRESH_SUCCESSFUL"));
		}


		[WebMethod]
		[Privilege("superuser")]
		public void DeviceShutdown (bool force)
		{
			// Shutdown and restart both read this same preference for their delay.
			int delay = PreferenceManager.GetInteger ("device-shutdown-delay");
			ShutdownManager.DeviceShutdown (force, delay);
		}


		[WebMethod]
		[Privilege("superuser")]
		public void DeviceRestart (bool force)
		{
			int delay = PreferenceManager.GetInteger ("device-shutdown-delay");
			ShutdownManager.DeviceRestart (force, delay);
		}


		public static ModuleInfo ModuleInit () 
		{
			return new ModuleInfo ("TalsaRio Server",
								   "Novell, Inc",
								   GettextCatalog.GetString ("SOAP methods used by a TalsaRio server"),
								   "GPL");
		}
	}
}
