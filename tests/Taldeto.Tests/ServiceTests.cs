/*
 * Mounts, refreshes and unmounts "talsario" services in the daemon against a ManagementServer on
 * 127.0.0.1. Each test checks the daemon's state and the server's Log, which holds one
 * tab-separated line per request. Each test gets a new server, a started daemon and certificate
 * checks turned off. Dispose unmounts every talsario service, turns the checks back on and
 * disposes the server. LogSince lets a test see only the requests made after a count it noted.
 * MergedUriTests checks how WebCache joins a base URI with another one.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Xunit;
using static Taldeto.Tests.Daemon;

namespace Taldeto.Tests
{
	/// <summary>
	/// The "talsario" service against the management server stand-in, whose documents are the
	/// ManagementServer folder: service.xml with pkgmgt-repo, Log, Test and an unknown capability,
	/// no ostargets.xml, and the repo documents for the daemon's own target.
	/// </summary>
	[Collection ("daemon")]
	public class ServiceTests : IDisposable
	{
		Daemon daemon;
		ManagementServer server = new ManagementServer ();

		public ServiceTests (Daemon daemon)
		{
			this.daemon = daemon;
			daemon.Start ();
			// The stand-in's certificate is self-signed.
			daemon.Rug ("set-prefs", "require-verified-certs", "false");
		}

		public void Dispose ()
		{
			// The daemon is started first because some tests restart it, and the unmount below
			// needs it running.
			daemon.Start ();
			// Services is Daemon.Services, brought in by the using static import.
			foreach (IService s in Services.Services) {
				if (s.ServiceType.Name == "talsario")
					Services.Unmount (s.Uri);
			}
			daemon.Rug ("set-prefs", "require-verified-certs", "true");
			server.Dispose ();
		}

		/// <summary>
		/// Mounts a talsario service with the given property names and values; waits for the end.
		/// </summary>
		static IProgress Mount (string uri, params string [] properties)
		{
			Hashtable props = new Hashtable ();
			// Properties come as name, value pairs.
			for (int i = 0; i < properties.Length; i += 2)
				props [properties [i]] = properties [i + 1];

			IProgress p = Services.Mount (Services.LookupServiceType ("talsario"), uri, props);
			// Mount hands back its progress before it ends, so callers wait here and then read the
			// final Status and Message.
			Daemon.WaitUntil (() => p.IsStopped, "the mount");
			return p;
		}

		string [] LogSince (int line)
		{
			return server.Log.Skip (line).ToArray ();
		}

		[Fact]
		public void MountRegistersTheDeviceAndAddsCapabilitiesAndCatalogs ()
		{
			Assert.Contains (Services.ServiceTypes, t => t.Name == "talsario");

			Assert.Equal (ProgressStatus.Succeeded, Mount (server.Uri, "registration_code", "CODE-1").Status);

			// The device id from this file is sent with the registration code, the target and the
			// role. With no ostargets.xml, the target is the daemon's own Target and the role is
			// server.
			string deviceId = File.ReadAllText ("/etc/taldeto/deviceid").Trim ();
			Assert.Contains ("POST\t/talsario-registration/registration\tregisterDevice\t" + deviceId + "\tCODE-1\t" + Daemon.Target + "\tserver", server.Log);
			Assert.Contains ("GET\t/repo/getBundleInfo/" + Daemon.Target, server.Log);

			IService service = Services.LookupService (server.Uri);
			Assert.Equal ("Test server", service.Name);
			Assert.Equal ("5e2f0c1a-test-service", service.Id);
			// The catalog Demo is listed under the service's name.
			Assert.Matches (@"\| Demo\s+\| Test server", daemon.Rug ("catalogs").Output);
		}

		[Fact]
		public void ServiceIsMountedAgainAfterARestartUnlessNoServices ()
		{
			Mount (server.Uri);
			int seen = server.Log.Length;

			daemon.Restart ("--no-services");
			// Two seconds give a remount the chance to happen; none may happen, and no request may
			// reach the server.
			Thread.Sleep (2000);
			Assert.Null (Services.LookupService (server.Uri));
			Assert.Empty (LogSince (seen));

			daemon.Restart ();
			Daemon.WaitUntil (() => Services.Services.Any (s => s.Uri == server.Uri && s.Status == ServiceStatus.Mounted), "the service to be mounted again");
		}

		[Fact]
		public void RefreshRegistersAgainAndFetchesTheDocumentsAgain ()
		{
			Mount (server.Uri);
			int seen = server.Log.Length;

			IProgress p = Services.Refresh ();
			// IsRefreshing is already true when Refresh returns, and false once its progress
			// stops.
			Assert.True (Services.IsRefreshing);
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
			Assert.Equal (ProgressStatus.Succeeded, p.Status);
			Assert.False (Services.IsRefreshing);

			string [] log = LogSince (seen);
			Assert.Contains (log, l => l.Contains ("\tregisterDevice\t"));
			Assert.Contains ("GET\t/repo/getBundleInfo/" + Daemon.Target, log);
			Assert.Contains ("GET\t/repo/getCatalogInfo", log);
			// hello.txt is the Test capability's download, fetched again on refresh.
			Assert.Contains ("GET\t/test/hello.txt", log);
		}

		[Fact]
		public void UnmountRemovesTheServiceAndItsCatalogs ()
		{
			Mount (server.Uri);
			Assert.Contains ("| Demo ", daemon.Rug ("catalogs").Output);

			Services.Unmount (server.Uri);
			Assert.Null (Services.LookupService (server.Uri));
			Assert.DoesNotContain ("| Demo ", daemon.Rug ("catalogs").Output);
		}

		[Fact]
		public void MountRefusesAPhoneAndPlainHttp ()
		{
			IProgress phone = Mount (server.Uri, "device_type", "phone");
			Assert.Equal (ProgressStatus.Failed, phone.Status);
			Assert.Equal ("Invalid device type 'phone'", phone.Message);

			// Plain http fails in Mount itself with an exception, while the phone device type
			// fails through the progress. Neither one mounts anything or sends a request.
			Exception e = Assert.ThrowsAny<Exception> (() => Mount ("http://127.0.0.1:" + server.Port + "/"));
			Assert.Equal ("TalsaRio services only accept https URLs.", e.Message);

			Assert.Empty (Services.Services.Where (s => s.ServiceType.Name == "talsario"));
			Assert.Empty (server.Log);
		}

		[Fact]
		public void LogCapabilitySendsLogMessagesAndTestCapabilityDownloadsItsUrl ()
		{
			Mount (server.Uri);
			Assert.Contains ("GET\t/test/hello.txt", server.Log);

			// A module that fails to load is logged with a LogMessage.
			Daemon.Activate<IModuleLoader> ("IModuleLoader").Load ("/nonexistent/module.dll");
			Daemon.WaitUntil (() => server.Log.Any (l => l.StartsWith ("POST\t/log/CentralLogService\tlogEvent\tNovell.Talsario.Taldeto.ModuleLoader\t40000\t") &&
								l.EndsWith ("\tNovell.Talsario.Taldeto.MODULE_LOAD_ERROR")), "the log event");

			// Unmounting leaves the Log capability's appender in place; a restart drops it.
			Services.Unmount (server.Uri);
			// The restart is what removes the appender the unmount leaves.
			daemon.Restart ();
		}

		[Fact]
		public void ServiceXmlWithAnotherRootFailsTheMount ()
		{
			// The replaced service.xml has a different root element, so the mount fails before any
			// registration request.
			server.Write ("talsario-registration/service.xml", "<services><guid>x</guid><name>x</name></services>");

			IProgress p = Mount (server.Uri);
			Assert.Equal (ProgressStatus.Failed, p.Status);
			Assert.Equal ("Error parsing service.xml: Invalid root node", p.Message);
			Assert.DoesNotContain (server.Log, l => l.Contains ("\tregisterDevice\t"));
		}

		[Fact]
		public void TargetIsTheFirstInTheServersListWhoseArchAndFilesFit ()
		{
			string arch = Run.Program ("uname", "-m").Output.Trim ();
			// The first target has the wrong arch, and the second has the right arch but its file
			// pattern does not match. The third target is chosen, and its name and role are sent.
			server.Write ("talsario-registration/ostargets.xml", "<ostargets>" +
				"<target name='other-arch' arch='ppc64' role='server'/>" +
				"<target name='other-os' arch='" + arch + "' role='server'><file path='/etc/os-release' match='^ID=no-such-os$'/></target>" +
				"<target name='test-target' arch='" + arch + "' role='workstation'><file path='/etc/os-release' match='^ID='/></target>" +
				"</ostargets>");

			Assert.Equal (ProgressStatus.Succeeded, Mount (server.Uri).Status);
			Assert.Contains (server.Log, l => l.Contains ("\tregisterDevice\t") && l.EndsWith ("\ttest-target\tworkstation"));
			Assert.Contains ("GET\t/repo/getBundleInfo/test-target", server.Log);
		}
	}

	[Collection ("preferences")]
	public class MergedUriTests
	{
		public MergedUriTests ()
		{
			// WebCache reads its preferences when first used.
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
		}

		[Fact]
		public void RelativeUrlsJoinTheParentAndOthersAreKept ()
		{
			// The base gains a slash when it lacks one; the same result comes with or without it.
			Assert.Equal ("https://h:1/repo/", WebCache.GetMergedUri ("https://h:1", "repo/"));
			Assert.Equal ("https://h:1/repo/", WebCache.GetMergedUri ("https://h:1/", "repo/"));
			Assert.Equal ("ftp://f/log", WebCache.GetMergedUri ("https://h:1/", "ftp://f/log"));
			// A relative path that only begins with http is still joined.
			Assert.Equal ("https://h:1/httpfoo", WebCache.GetMergedUri ("https://h:1/", "httpfoo"));
			// A path with a leading slash is kept as it stands, and null gives back the base.
			Assert.Equal ("/srv/repo/", WebCache.GetMergedUri ("https://h:1/", "/srv/repo/"));
			Assert.Equal ("https://h:1/", WebCache.GetMergedUri ("https://h:1/", null));
		}
	}
}
