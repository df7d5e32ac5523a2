/*
 * Sets up package management: registers the service types, a remoting endpoint, the backend and
 * the bundle kinds, then relays the backend's installed-packages change to bundle verification and
 * a public static event. ModuleInit does the setup in order and sets a static flag at the end, so
 * later calls just return the cached info. The three preference classes below declare boolean
 * settings in the Advanced section.
 */
using System;

using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

using Encoding = System.Text.Encoding;

namespace Novell.Talsario.Taldeto.Packaging {
	[Module]
	public class PackageManagementModule {

		public static event EventHandler InstalledPackagesChanged;

		static bool inited;

		static ModuleInfo info =
			new ModuleInfo
			(
				"Package Management",
				"Novell, Inc",
				GettextCatalog.GetString ("Package Management module for Linux"),
				"GPL"
			);

		public static ModuleInfo ModuleInit ()
		{
			// Repeat calls return the same info and skip all registration, so services, bundles
			// and the change handler are not added twice.
			if (inited)
				return info;

			ServiceManager.RegisterService (new ServiceType ("mount", "Mount",
				                                         "Mount a directory of RPMs"), typeof (MountService));
			ServiceManager.RegisterService (new ServiceType ("rce", "RCE",
				                                         "A service type for RCE servers"), typeof (RCEService));
			ServiceManager.RegisterService (new ServiceType ("yum", "YUM",
				                                         "A service type for YUM servers"), typeof(YumService));
			ServiceManager.RegisterService (new ServiceType ("nu", "NU",
				                                         "A service type for Novell Update servers"), typeof (NUService));
			ServiceManager.RegisterService (new ServiceType ("zypp", "ZYPP",
				                                         "A service type for ZYPP installation source"), typeof (ZyppService));

			System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType (typeof (RemotePackageManager), "IPackageManager",
												    System.Runtime.Remoting.WellKnownObjectMode.Singleton);

			// The backend has to be assigned and initialized before the subscription further down,
			// which reads Backend.Current to attach the handler.
			Packaging.Backend.Current = new RedCarpetBackend ();
			(Packaging.Backend.Current as RedCarpetBackend).Initialize ();

			// Bundle
			BundleManager.Register (typeof (PackageBundle), "package");
			BundleCapability.AddCommonParser ("packages",
			                                  new CommonParserDelegate (PackageBundle.ParseCommon));
			BundleManager.Register (typeof (PatchBundle), "you-patch");

			Packaging.Backend.Current.InstalledPackagesChanged += new EventHandler (OnInstalledPackagesChanged);

			// The flag is set only after every step has finished; if a step throws, it stays false
			// and the next call runs the whole sequence again.
			inited = true;

			return info;
		}

		private static void OnInstalledPackagesChanged (object o, EventArgs args)
		{
			// Every PackageBundle in the system catalog is verified again before outside listeners
			// are notified.
			foreach (Bundle b in BundleManager.SystemCatalog.Bundles)
				if (b is PackageBundle)
					((PackageBundle) b).Verify ();

			// With no subscribers, nothing is raised. The sender is a new object and the args are
			// null, so handlers cannot rely on either.
			if (InstalledPackagesChanged != null)
				InstalledPackagesChanged (new object (), null);
		}

	}

	/// <summary>
	/// Of the three preferences, this one and require-signatures default to true, and rollback
	/// defaults to false.
	/// </summary>
	[Serializable]
	internal class TestTransactionPref : Preference {

		public TestTransactionPref ()
		{
			name ="run-transaction-test";
			section = "Advanced";
			description = GettextCatalog.GetString ("Run a dryrun before actually attempting to install/remove packages");
			category = GettextCatalog.GetString ("Advanced");
			type = typeof (bool);
			default_value = true;
		}
	}

	[Serializable]
	internal class RequireSignedPackagesPref : Preference {

		public RequireSignedPackagesPref ()
		{
			name = "require-signatures";
			section = "Advanced";
			description = GettextCatalog.GetString ("Require packages be cryptographically signed before installing");
			category = GettextCatalog.GetString ("Advanced");
			type = typeof (bool);
			default_value = true;
		}
	}

	[Serializable]
	internal class RollbackPref : Preference {

		public RollbackPref ()
		{
			name ="rollback";
			section = "Advanced";
			description = GettextCatalog.GetString ("Save transaction history and changed files, allowing rollback");
			category = GettextCatalog.GetString ("Advanced");
			type = typeof (bool);
			default_value = false;
		}
	}

}
