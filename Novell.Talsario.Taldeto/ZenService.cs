/*
 * Mounts a TalsaRio service from an https base URI, registers the device with it, and mounts the
 * capabilities it lists. Mount records properties and calls StartMount, which starts a chain of
 * callbacks: the OS target list is downloaded and parsed, service.xml is downloaded into child "1"
 * and loaded on a pool thread to find the registration URL, the device registers, and service.xml
 * is downloaded again into child "2", whose load mounts each capability. Refresh re-registers and
 * refreshes capabilities on a pool thread, and capRefreshes allows one running refresh per
 * capability name.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Xml;
using System.Threading;
using log4net;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto
{
	public class ZenService : Service, IRegisterable
	{
		private static readonly ILog log;

		private WebCache cache;
		private ArrayList caps;
		private bool registered;
		private MultiProgress progress;
		private MultiProgress capProgress;
		private OSTarget target;
		/// <summary>
		/// Running capability refreshes keyed by capability name; an entry is removed when its
		/// Progress stops.
		/// </summary>
		private Hashtable capRefreshes;
		/// <summary>
		/// Registration code taken from Mount, used by the next parameterless Register call and
		/// then cleared.
		/// </summary>
		private string regcode;

		/// <summary>
		/// Maps capability names from service.xml to the types CreateCapability instantiates;
		/// shared by all instances.
		/// </summary>
		private static Hashtable capabilityTypes;
		private static ArrayList registrationInfoProviders;

		public delegate void RegistrationInfoHandler (MessageRegistrationRequestDeviceInformation provider);

		static ZenService ()
		{
			log = LogManager.GetLogger(typeof(ZenService));
			capabilityTypes = new Hashtable ();
			registrationInfoProviders = new ArrayList ();
		}

		/// <summary>
		/// Handlers added here run in GetInfo and may fill in the registration record before it is
		/// sent; the list is locked on add and remove.
		/// </summary>
		public static event RegistrationInfoHandler RegistrationInfoProvider
		{
			add 
			{
				lock (registrationInfoProviders)
					registrationInfoProviders.Add (value);
			}
			
			remove
			{
				lock (registrationInfoProviders)
					registrationInfoProviders.Remove (value);
			}
		}

		public ZenService ()
		{
			cache = new WebCache ();
			caps = new ArrayList ();
			capRefreshes = new Hashtable ();
		}
		
		public ICapability[] Capabilities {
			get { return (ICapability[])caps.ToArray (
					typeof (ICapability)); }
		}

		public OSTarget Target {
			get { return target; }
		}

		/// <summary>
		/// A later registration under the same name replaces the earlier type.
		/// </summary>
		public static void RegisterCapability (string name, Type type)
		{
			capabilityTypes [name] = type;
		}

		private void DownloadTargets ()
		{
			// The returned progress is not kept; only the Stopped handler continues the mount,
			// falling back to an embedded resource when no file was downloaded.
			Progress p = cache.DownloadAsync (WebCache.GetMergedUri (uri,
						"talsario-registration/ostargets.xml"));
			p.Stopped += TargetsDownloadFinished;
		}

		private void DownloadServiceInfo (DownloadProgress progress)
		{
			// Downloads into the caller's existing child progress, so its status shows under the
			// mount's MultiProgress; OnServiceInfoFinish continues the chain.
			progress.Stopped += OnServiceInfoFinish;
			cache.DownloadAsync (progress.Uri, progress);
		}

		public override bool CanMount (string uristr)
		{
			// Mountable only when the URI begins with "https" and a service.xml exists beneath it.
			return uristr.StartsWith ("https") &&
				WebCache.Exists (WebCache.GetMergedUri (uristr,
						"talsario-registration/service.xml"));
		}

		public override Progress Mount (ServiceType type, string uri,
				IDictionary properties)
		{
			// The https rule is skipped when TALDETO_SHUT_UP is set to any value.
			if (Environment.GetEnvironmentVariable ("TALDETO_SHUT_UP") == null
					&& !uri.StartsWith ("https"))
			{
				throw new ZenException (
						GettextCatalog.GetString (
							"TalsaRio services only accept https URLs."));
			}
			this.type = type;
			this.uri = uri;
			this.properties = new Hashtable ();

			// Without an explicit registration_url a default under the base URI is used;
			// UpdateRegistrationUrl may later replace it from service.xml.
			if (properties.Contains ("registration_url"))
				this.properties ["registration_url"] = properties ["registration_url"];
			else
				this.properties ["registration_url"] = WebCache.GetMergedUri (
						uri, "talsario-registration/registration");

			// The code is kept only when the caller has not marked have_registered_before;
			// otherwise nothing is stored and regcode keeps its earlier value.
			if (properties.Contains ("registration_code") && !properties.Contains ("have_registered_before"))
				this.properties ["registration_code"] = regcode = (string) properties ["registration_code"]; 
	
			// device_type is copied even when absent, leaving null, which GetInfo replaces with
			// the target's primary role.
			this.properties ["device_type"] = properties ["device_type"];
			return StartMount ();
		}

		private Progress StartMount ()
		{
			registered = false;
			progress = new MultiProgress ("Adding TalsaRio Service");

			string deviceType = properties ["device_type"] as string;
			// Only "workstation" and "server" pass, in any letter case; a null type is allowed.
			if (deviceType != null && deviceType.ToLower () != "workstation" && deviceType.ToLower () != "server")
			{
				progress.Fail (string.Format (GettextCatalog.GetString ("Invalid device type '{0}'"), deviceType));
				return progress;
			}

			string uristr = WebCache.GetMergedUri (uri,
					"talsario-registration/service.xml");
			// Both children point at service.xml because it is downloaded twice: "1" before
			// registration, to learn the registration URL, and "2" after it, to mount
			// capabilities.
			DownloadProgress cacheProgress = new DownloadProgress (uristr);
			DownloadProgress serviceProgress = new DownloadProgress (uristr);
			progress ["1"] = cacheProgress;
			progress ["2"] = serviceProgress;

			capProgress = new MultiProgress (GettextCatalog.GetString ("Adding Capabilities"));
			progress.Add (capProgress);

			progress.Start ();
			DownloadTargets ();
			return progress;
		}

		public override Progress Refresh ()
		{
			// An unregistered service is mounted again from the start instead of refreshed.
			if (!registered)
				return StartMount();

			// One child per capability is created up front so callers see the whole list at once;
			// RefreshHelper chains each real refresh into it.
			MultiProgress p = new MultiProgress (string.Format (GettextCatalog.GetString ("Refreshing '{0}'"), Name));

			foreach (ICapability cap in caps)
			{
				Progress capp = new Progress (string.Format (GettextCatalog.GetString ("Refreshing '{0}'"), cap.Name));
				p.Add (cap.Name, capp);
			}

			p.Start ();

			ZenThreadPool.SharedPool.RunThread (
					new WaitCallback (RefreshHelper), p);
			return p;
		}

		private void RefreshHelper (object o)
		{
			MultiProgress p = (MultiProgress) o;
			p.KillChildren = false;

			try {
				// A registration failure fails the whole refresh, and no capability is refreshed.
				Register ();
			} catch (Exception ex) {
				p.Fail (ex, string.Format (GettextCatalog.GetString ("Registration failed: {0}"), ex.Message));
				return;
			}

			foreach (ICapability cap in caps)
			{
				try
				{
					Progress pp = p [cap.Name];
					// Capabilities are refreshed one at a time, each waited on before the next; an
					// exception in one is logged and the loop continues.
					Progress capp = Refresh (cap);
					pp.Chain (capp);
					capp.WaitForStop ();
					if (capp.Status == ProgressStatus.Succeeded)
						log.Info (String.Format (
									"Successfully refreshed capability '{0}'",
									cap.Name));
				}
				catch (Exception e)
				{
					log.Info (String.Format ("Failed to refresh " +
								"capability '{0}': {1}", cap.Name, e));
				}
			}
		}

		public Progress Refresh (string capability)
		{
			// Returns null when no capability has that name.
			foreach (ICapability cap in caps)
			{
				if (cap.Name == capability)
					return Refresh (cap);
			}
			return null;
		}

		public Progress Refresh (ICapability cap)
		{
			lock (capRefreshes)
			{
				// A second request for a capability whose refresh is still running gets the same
				// Progress instead of starting another.
				if (capRefreshes [cap.Name] == null) {
					log.Info (String.Format (
								"Refreshing capability '{0}'", cap.Name));
					Progress p = cap.Refresh ();
					// The name is stored on the progress so CapabilityRefreshFinished can find the
					// map entry to remove.
					p.SetData ("capability-name", cap.Name);
					capRefreshes [cap.Name] = p;
					p.Stopped += CapabilityRefreshFinished;
					return p;
				} else {
					return capRefreshes [cap.Name] as Progress;
				}
			}
		}

		private void CapabilityRefreshFinished (Progress progress)
		{
			lock (capRefreshes)
				capRefreshes.Remove (progress.GetData ("capability-name") as string);
		}

		protected override void Dispose (bool disposing)
		{
			lock (this)
			{
				if (disposing)
				{
					foreach (ICapability cap in caps)
						cap.Dispose ();
				}
			}
		}

		private void TargetsDownloadFinished (Progress progress)
		{
			string path = (progress as DownloadProgress).Path;
			// A null path means the target list did not download, so the parser reads the embedded
			// "ostargets" resource instead.
			if (path != null)
				target = OSTargetParser.Parse (path);
			else
				target = OSTargetParser.ParseResource ("ostargets");

			// An empty parse result fails the mount, and the chain stops here.
			if (target.Equals (OSTarget.Empty))
				this.progress.Fail (GettextCatalog.GetString (
							"Unable to determine target"));
			else
			{
				log.Info (String.Format ("Detected target as '{0}'", target.Name));
				// Child "1" is the pre-registration download of service.xml.
				DownloadServiceInfo ((DownloadProgress) this.progress ["1"]);
			}
		}

		private void OnServiceInfoFinish (Progress progress)
		{
			// Parsing and registration run on a pool thread rather than inside the download
			// callback.
			if (progress.Status == ProgressStatus.Succeeded)
				ZenThreadPool.SharedPool.RunThread (new WaitCallback (LoadServiceInfo), (progress as DownloadProgress).Path);
			else
			{
				log.Info (String.Format ("Failed service info download " +
							"({0}): {1}", progress.Status, progress.GetError ()));
				this.progress.Fail (progress.GetError ());
			}
		}

		private void LoadServiceInfo (object o)
		{
			string path = (string) o;
			try {
				Load (path);
			} catch (Exception e) {
				progress.Fail (GettextCatalog.GetString ("Error parsing service.xml: ") + e.Message);
				return;
			}

			// On the first load registered is false: Register sets it and the second download
			// follows. On the second load it is true, Load has already mounted the capabilities,
			// and nothing more happens here.
			if (!registered)
			{
				try {
					Register ();
					DownloadServiceInfo ((DownloadProgress) progress ["2"]);
				} catch (Exception e) {
					log.Info ("Registration failed: " + e);
					progress.Fail (e, GettextCatalog.GetString ("Error in registration: ") + e.Message);
				}
			}
		}

		/// <summary>
		/// Entries named "registration" are left to UpdateRegistrationUrl, and names with no
		/// registered type are logged and skipped.
		/// </summary>
		private void AddCapabilities (XmlNodeList capNodes)
		{
			foreach (XmlNode capNode in capNodes)
			{
				string name = capNode ["name"].InnerText;
				if (name == "registration")
					continue;

				try {
					ICapability cap = CreateCapability (name);
					if (cap == null)
					{
						log.Info (String.Format ("Ignoring unknown capability '{0}'", name));
						continue;
					}

					ArrayList l = new ArrayList ();
					// The text of each child under the url element is merged with the service base
					// URI.
					foreach (XmlNode urlNode in capNode ["url"])
						l.Add (WebCache.GetMergedUri (uri, urlNode.Value));

					log.Info (string.Format ("Adding capability '{0}'", name));
					Progress p = cap.Mount (this, name, (string []) l.ToArray (typeof (string)));

					// Mounts are waited on one at a time; a capability whose mount fails is still
					// added to caps, and only an exception keeps it out.
					ProgressStatus stat = p.WaitForStop ();
					if (stat == ProgressStatus.Succeeded)
						log.Info (string.Format ("Added capability '{0}'", cap.Name));
					else
						log.Info (string.Format (
									"Failed to mount capability '{0}': {1}",
									cap.Name, p.GetError ()));

					caps.Add (cap);
				} catch (Exception e) {
					log.Info ( String.Format ("Failed to add capability " +
								"'{0}': {1}", name, e.ToString ()));
				}
			}
			// capProgress starts only after every listed capability has been tried.
			capProgress.Start ();
		}

		private void UpdateRegistrationUrl (XmlNodeList capNodes)
		{
			foreach (XmlNode capNode in capNodes)
			{
				if (capNode ["name"].InnerText == "registration")
				{
					// Only the first registration entry counts, and only its first url child.
					properties ["registration_url"] = WebCache.GetMergedUri (
							uri, capNode ["url"].FirstChild.Value);
					break;
				}
			}
		}

		private void Load (string path)
		{
			using (FileStream f = new FileStream (path, FileMode.Open))
			{
				XmlDocument doc = new XmlDocument ();
				doc.Load (f);
				XmlNode node = doc.DocumentElement;

				// The root must be a service element; its guid and name children set the service's
				// id and name.
				if (node.Name != "service")
					throw new ZenException ("Invalid root node");
			
				id = node ["guid"].InnerText;
				name = node ["name"].InnerText;

				// Before registration only the registration URL is read; afterwards the
				// capabilities are mounted.
				if (!registered)
					UpdateRegistrationUrl (node ["capabilities"].ChildNodes);
				else
					AddCapabilities (node ["capabilities"].ChildNodes);
			}
		}

		private ICapability CreateCapability (string name)
		{
			Type t = capabilityTypes [name] as Type;
			if (t == null)
				return null;

			// A type that does not implement ICapability yields null, which AddCapabilities treats
			// as unknown.
			return Activator.CreateInstance (t) as ICapability;
		}
		
		private MessageRegistrationRequestDeviceInformation GetInfo ()
		{
			MessageRegistrationRequestDeviceInformation info =
				new MessageRegistrationRequestDeviceInformation ();

			info.GUID = PreferenceManager.GetDeviceID ();
			info.Password = PreferenceManager.GetSecret ();
			info.Port = PreferenceManager.GetInteger ("remote-port");
			info.OS = target.Name;
			
			// An explicit device_type wins over the target's primary role.
			if (properties ["device_type"] != null)
				info.DeviceType = (string) properties ["device_type"];
			else
				info.DeviceType = target.PrimaryRole;

			// Default "N/A" values, which the handlers below may replace.
			info.Location = "N/A";
			info.CPU = "N/A";
			info.AssetTag = "N/A";

			info.DNS = Dns.GetHostName ();
			info.HostName = info.DNS;

			info.NetworkAddresses = new MessageRegistrationRequestDeviceInformationNetworkAddressesNetworkAddress [0];

			log.Info ("Collecting registration information...");

			foreach (RegistrationInfoHandler handler in registrationInfoProviders)
			{
				// A failing handler is logged and the remaining ones still run.
				try {
					handler (info);
				}
				catch (Exception ex)
				{
					log.Error ("Unhandled exception in RegistrationInfo handler", ex);
				}
			}

			if ((Daemon.TcpServer != null)
					&& (Daemon.TcpServer.IsRunning)
					&& (Daemon.TcpServer.BoundAddress.ToString() != "0.0.0.0"))
				info.PrimaryAddress = Daemon.TcpServer.BoundAddress.ToString();

			log.Debug ("Got registration information");

			return info;
		}

		public void Register ()
		{
			// The stored code is used once; later calls register with a null code.
			RegisterInternal (regcode);
			regcode = null;
		}

		/// <summary>
		/// Registers with an explicit key and reports the outcome through an already finished or
		/// failed Progress instead of throwing.
		/// </summary>
		public Progress Register (string key)
		{
			Progress p = new Progress (GettextCatalog.GetString ("Registering"));

			try
			{
				RegisterInternal (key);
				p.Finish ();
			}
			catch (Exception e)
			{
				p.Fail (e, "Registration failed: " + e.Message);
			}

			return p;
		}

		private void RegisterInternal (string key)
		{
			if (properties ["registration_url"] == null)
				throw new ZenException (GettextCatalog.GetString (
							"No registration URL is available"));

			string registrationUri = properties ["registration_url"] as string;
			
			// A new SOAP proxy is created for each registration from the current registration_url.
			RegistrationService s = (RegistrationService)
				SoapUtility.CreateProxy (registrationUri,
						typeof (RegistrationService));

			MessageRegistrationRequestDeviceInformation info = GetInfo ();
			info.RegistrationCode = key;

			MessageRegistrationRequest req = new MessageRegistrationRequest ();
			req.DeviceInformation = info;

			log.Info ("Registering device");
			MessageRegistrationResponse resp = s.registerDevice (req);
			log.Info (String.Format ("Registration successful, response " +
						"was '{0}'", resp.DeviceName));

			// Mount checks have_registered_before to decide whether to keep a registration code,
			// and registered moves the mount chain on to capabilities.
			properties ["have_registered_before"] = true;
			registered = true;
		}
	}
}
