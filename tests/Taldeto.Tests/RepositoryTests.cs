/*
 * Runs the daemon end to end against a ManagementServer. The constructor builds three rpm packages
 * and lays them out as a YUM repository, an update server tree, an RCE list and two bundle
 * download folders, then starts the daemon and turns off signature and certificate checks through
 * rug. Each test mounts one kind of service, subscribes, installs or refreshes, and checks rug's
 * output, the rpm database and the server's request log. Dispose undoes all of this: it erases the
 * packages, removes bundles, unmounts services, restores preferences and puts moved folders back.
 * RepositoryMetadataTests parses metadata documents in a temporary folder without the daemon.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Xunit;
using static Taldeto.Tests.Daemon;

namespace Taldeto.Tests
{
	/// <summary>
	/// Package services over the network and package and patch bundles, against the management
	/// server stand-in serving the PackageServer folder and the .rpm files built here: tr-a
	/// requires tr-b; tr-c is what the patch tr-fix updates. The stand-in serves them as a YUM
	/// repository (yum/, with the patches data), an update server (nu/), an RCE package list
	/// (rce/) and in the bundles of its pkgmgt-repo capability.
	/// </summary>
	[Collection ("daemon")]
	public class RepositoryTests : IDisposable
	{
		/// <summary>
		/// The packages Build creates; Dispose erases each by name with --nodeps, so their order
		/// does not matter there.
		/// </summary>
		static readonly string [] Names = { "tr-a", "tr-b", "tr-c" };
		/// <summary>
		/// The one bundle Dispose does not remove through a transaction; it is edited out of the
		/// saved system catalog instead.
		/// </summary>
		const string PatchBundleId = "bundle-tr-patch";
		/// <summary>
		/// The patch bundle test moves this folder to ProdDB + ".tr", and Dispose moves it back if
		/// that folder exists.
		/// </summary>
		const string ProdDB = "/var/adm/YaST/ProdDB";
		Daemon daemon;
		/// <summary>
		/// Its Directory holds the served files, and its Log keeps one tab-separated line per
		/// request, method then path, which the tests search.
		/// </summary>
		ManagementServer server = new ManagementServer ("PackageServer");
		/// <summary>
		/// The require-signatures value from before the constructor turned it off, lowercased to
		/// the form set-prefs is given, and written back in Dispose.
		/// </summary>
		string signatures;

		public RepositoryTests (Daemon daemon)
		{
			this.daemon = daemon;
			// Build writes the rpm files into yum, and createrepo_c turns that folder into the
			// repository.
			string root = server.Directory, yum = Path.Combine (root, "yum");
			try {
				Build ("tr-a", "Requires: tr-b");
				Build ("tr-b");
				Build ("tr-c");
				CreateYumRepository ();
				// The update server offers the same repository as its deb12 repo.
				Run.Program ("cp", string.Format ("-r {0} {1}/nu/repo/deb12", yum, root));
				// The RCE list and both bundles' download folders for this target each get a copy
				// of every built rpm; mkdir -p creates the nested paths.
				foreach (string to in new [] { "rce", "repo/getBundleFile/bundle-tr/1/" + Daemon.Target, "repo/getBundleFile/bundle-tr-patch/1/" + Daemon.Target })
					Run.Program ("sh", string.Format ("-c 'mkdir -p {0}/{1} && cp {2}/*.rpm {0}/{1}/'", root, to, yum));
				string bundles = "repo/getBundleInfo/" + Daemon.Target;
				server.Write (bundles, File.ReadAllText (Path.Combine (root, bundles)).Replace ("https://SERVER/", server.Uri));
			} catch {
				// xunit does not dispose a test whose constructor throws.
				server.Dispose ();
				throw;
			}
			// Started only once the served files exist, and before the preference calls below,
			// which go through the daemon.
			daemon.Start ();
			signatures = Daemon.Activate<IPreferenceManager> ("IPreferenceManager").GetValue ("require-signatures").ToString ().ToLower ();
			Rug ("set-prefs", "require-signatures", "false");
			// The stand-in's certificate is self-signed.
			Rug ("set-prefs", "require-verified-certs", "false");
		}

		public void Dispose ()
		{
			// Set when at least one erase succeeds, so the daemon is told of a changed rpm
			// database only then, at the end.
			bool erased = false;
			foreach (string name in Names)
				erased |= Run.Program ("rpm", "--dbpath /var/lib/rpm -e --nodeps " + name).ExitCode == 0;
			// The bundle and service calls below need a running daemon, whatever state the test
			// left it in.
			daemon.Start ();
			// Read before any removal, so the patch bundle check below still sees what the test
			// installed.
			BundleInfo [] installed = Bundles.GetPublicBundles (Bundles.SystemCatalog).Where (b => b.Id.StartsWith ("bundle-tr")).ToArray ();
			// The patch bundle is left out of the transaction and taken out of the system catalog
			// further down.
			BundleInfo [] removals = installed.Where (b => b.Id != PatchBundleId).ToArray ();
			if (removals.Length > 0) {
				// Only removals, no installs; the progress is polled until it stops.
				IProgress p = Bundles.Transact (new BundleInfo [0], removals, BundleTransactionFlags.None);
				Daemon.WaitUntil (() => p.IsStopped, "the removals");
			}
			foreach (IService s in Services.Services.Where (s => s.Uri.StartsWith (server.Uri) || s.Uri.Contains (server.Directory)))
				Services.Unmount (s.Uri);
			Rug ("set-prefs", "require-signatures", signatures);
			Rug ("set-prefs", "require-verified-certs", "true");
			// A patch bundle cannot be removed: the installed one leaves the system catalog of the
			// stopped daemon by hand.
			if (installed.Any (b => b.Id == PatchBundleId)) {
				daemon.Stop ();
				// Restoring a package bundle reads the cache preferences.
				PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
				// Restore, Remove and Save run in that order on the stored catalog while the
				// daemon is stopped.
				SystemCatalog system = SystemCatalog.Restore ();
				system.Remove (system.LookupBundleById (PatchBundleId));
				system.Save ();
			}
			// Disposed only after every service pointing at it has been unmounted.
			server.Dispose ();
			// Holds the files the patch bundle test copied and the log its script wrote.
			if (Directory.Exists ("/var/lib/YaST2"))
				Directory.Delete ("/var/lib/YaST2", true);
			if (Directory.Exists (ProdDB + ".tr"))
				Directory.Move (ProdDB + ".tr", ProdDB);
			if (erased)
				daemon.RpmDatabaseChanged ();
		}

		ProcessResult Rug (params string [] args)
		{
			return daemon.Rug (args);
		}

		/// <summary>
		/// Queries the same rpm database that Dispose erases from; exit code 0 means the package is
		/// installed.
		/// </summary>
		static bool Installed (string name)
		{
			return Run.Program ("rpm", "--dbpath /var/lib/rpm -q " + name).ExitCode == 0;
		}

		/// <summary>
		/// Builds a noarch rpm, version 1.0-1 with no files, from an inline spec; deps becomes one
		/// spec line, empty when the package requires nothing, and the rpm goes into the yum
		/// folder.
		/// </summary>
		void Build (string name, string deps = "")
		{
			Run.RpmBuild (server.Directory, server.Directory + "/yum", name, string.Format ("Name: {0}\nVersion: 1.0\nRelease: 1\nSummary: {0}\nLicense: (none)\n" +
				"BuildArch: noarch\n{1}\n%description\n{0}\n%files\n", name, deps));
		}

		/// <summary>
		/// Subscribes to the catalog and installs tr-a, which brings tr-b along.
		/// </summary>
		void InstallFrom (string catalog)
		{
			Assert.Equal (0, Rug ("subscribe", catalog).ExitCode);
			ProcessResult r = Rug ("install", "-y", "tr-a");
			// The solver must name tr-b as needed by tr-a, so the dependency was resolved and not
			// merely listed.
			Assert.Contains ("needed by tr-a-1.0-1.noarch", r.Output);
			Assert.Contains ("Transaction Finished", r.Output);
			Assert.True (Installed ("tr-a") && Installed ("tr-b"));
		}

		/// <summary>
		/// The YUM repository of the built packages, with the patch beside them.
		/// </summary>
		void CreateYumRepository ()
		{
			string yum = Path.Combine (server.Directory, "yum");
			// With --update, unchanged package data is reused, so a second call after packages
			// change rewrites only what differs; --no-database leaves out the sqlite files.
			Assert.Equal (0, Run.Program ("createrepo_c", "--no-database --update " + yum).ExitCode);
			// The patch list and its one patch document are copied into repodata beside the files
			// createrepo_c wrote.
			Run.Program ("cp", string.Format ("{0}/patches/patches.xml {0}/patches/patch-tr-fix-1.xml {1}/repodata/", server.Directory, yum));
			string repomd = Path.Combine (yum, "repodata/repomd.xml");
			// A patches entry is added before </repomd> so the repomd names patches.xml, in the
			// same shape as the Repomd helper of the metadata tests.
			File.WriteAllText (repomd, File.ReadAllText (repomd).Replace ("</repomd>",
				"<data type=\"patches\"><location href=\"repodata/patches.xml\"/></data></repomd>"));
		}

		/// <summary>
		/// Refreshes one service, waits for it to stop and then requires exactly one tr-c outside
		/// the system catalog, so a refresh that adds the packages a second time fails.
		/// </summary>
		void RefreshOffersEachPackageOnce (string uri)
		{
			IProgress p = Services.Refresh (Services.LookupService (uri));
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
			Assert.Single (Packages.Query ("Name", "is", "tr-c").Where (r => r.CatalogName != "system"));
		}

		/// <summary>
		/// Unmounts and checks that rug no longer lists the catalog.
		/// </summary>
		void UnmountRemovesTheCatalog (string uri, string catalog)
		{
			Services.Unmount (uri);
			Assert.DoesNotContain (catalog, Rug ("catalogs").Output);
		}

		[Fact]
		public void YumRepositoryInstallsItsPackagesShowsItsPatchesAndGoesOnUnmount ()
		{
			string uri = server.Uri + "yum";
			// The last pair of arguments names the catalog that the rug checks below look for.
			Assert.Equal (ProgressStatus.Succeeded, Mount ("yum", uri, "name", "tr-yum").Status);
			Assert.Matches (@"\| tr-yum\s+\| tr-yum", Rug ("catalogs").Output);
			// Before tr-c is installed the patch is Not Applicable; after the install it becomes
			// Not needed and its status Satisfied.
			Assert.Matches (@"tr-yum\s+\| tr-fix\s+\| 1-1\s+\| security\s+\| Not Applicable", Rug ("patches").Output);

			InstallFrom ("tr-yum");
			// The request log shows tr-b came from this repository.
			Assert.Contains (server.Log, l => l == "GET\t/yum/tr-b.rpm");
			// Changed metadata is read again.
			CreateYumRepository ();
			RefreshOffersEachPackageOnce (uri);
			Assert.Equal (0, Rug ("install", "-y", "tr-c").ExitCode);
			Assert.Matches (@"tr-yum\s+\| tr-fix\s+\| 1-1\s+\| security\s+\| Not needed", Rug ("patch-search", "tr-fix").Output);
			Assert.Contains ("Status: Satisfied", Rug ("patch-info", "tr-fix").Output);

			UnmountRemovesTheCatalog (uri, "tr-yum");
			// With the only patch source unmounted, the patch list is empty.
			Assert.Equal ("No patches found.\n", Rug ("patches").Output);
		}

		/// <summary>
		/// An index without a repo for this target gives no catalogs until a refresh finds one.
		/// </summary>
		[Fact]
		public void UpdateServerRefusesActivationAndOffersTheReposOfThisTarget ()
		{
			// A path of its own: the daemon's cache keeps files by host and path.
			string nu = "nu-" + Guid.NewGuid ().ToString ("N"), uri = server.Uri + nu, index = nu + "/repo/repoindex.xml";
			Directory.Move (Path.Combine (server.Directory, "nu"), Path.Combine (server.Directory, nu));
			string repos = File.ReadAllText (Path.Combine (server.Directory, index));
			// A key the server refuses fails the mount with the server's message, and the log
			// shows an activate call to RPC2 carrying the key.
			Assert.Equal ("Failed to activate: Invalid activation key", Mount ("nu", uri, "registration_code", "TR-KEY").Message);
			Assert.Contains (server.Log, l => l.StartsWith ("POST\t/" + nu + "/RPC2/redcarpet-client.php\tactivate\t") && l.Contains ("\tTR-KEY\t"));
			// The refused activation adds no catalog from the index.
			Assert.DoesNotContain ("TR Debian 12", Rug ("catalogs").Output);

			// Every repo for this target is relabelled for another target, so the keyless mount
			// below succeeds but still adds no catalog.
			server.Write (index, repos.Replace (Daemon.Target, "sles-10-x86_64"));
			// Older than the index written next, so the cache does not answer for that one.
			File.SetLastWriteTime (Path.Combine (server.Directory, index), DateTime.Now.AddHours (-1));
			Assert.Equal (ProgressStatus.Succeeded, Mount ("nu", uri).Status);
			Assert.DoesNotContain ("TR Debian 12", Rug ("catalogs").Output);

			// With the original index back, a refresh adds this target's repo and still leaves out
			// the repo for the other target.
			server.Write (index, repos);
			IProgress p = Services.Refresh (Services.LookupService (uri));
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
			string catalogs = Rug ("catalogs").Output;
			Assert.Contains ("TR Debian 12", catalogs);
			Assert.DoesNotContain ("TR Other", catalogs);

			InstallFrom ("tr-deb12");
			// The download path shows the package came from the repo's path below the index.
			Assert.Contains (server.Log, l => l == "GET\t/" + nu + "/repo/deb12/tr-a.rpm");
			UnmountRemovesTheCatalog (uri, "TR Debian 12");
		}

		[Fact]
		public void ZyppSourceInstallsItsPackagesFromItsOwnFilesAndGoesOnUnmount ()
		{
			string uri = "dir://" + server.Directory + "/yum";
			Assert.Equal (ProgressStatus.Succeeded, Mount ("zypp", uri, "name", "tr-zypp").Status);

			RefreshOffersEachPackageOnce (uri);
			InstallFrom ("tr-zypp");
			UnmountRemovesTheCatalog (uri, "tr-zypp");
		}

		[Fact]
		public void RcePackageListInstallsItsPackagesFromBesideTheListAndGoesOnUnmount ()
		{
			// Packages come from the folder that holds packages.xml, as the logged GET of
			// /rce/tr-b.rpm shows.
			string uri = server.Uri + "rce/packages.xml";
			Assert.Equal (ProgressStatus.Succeeded, Mount ("rce", uri, "name", "tr-rce").Status);

			InstallFrom ("tr-rce");
			Assert.Contains (server.Log, l => l == "GET\t/rce/tr-b.rpm");
			UnmountRemovesTheCatalog (uri, "tr-rce");
		}

		[Fact]
		public void DownloadOnlyFetchesTheDependenciesToo ()
		{
			// A path of its own, so the daemon's cache, which keeps files by host and path, cannot
			// answer with files fetched under rce/ by another test.
			string rce = "rce-" + Guid.NewGuid ().ToString ("N");
			Directory.Move (Path.Combine (server.Directory, "rce"), Path.Combine (server.Directory, rce));
			Assert.Equal (ProgressStatus.Succeeded, Mount ("rce", server.Uri + rce + "/packages.xml", "name", "tr-rce").Status);
			Rug ("subscribe", "tr-rce");
			// Even with --download-only, tr-b must be fetched, since tr-a requires it.
			Assert.Contains ("Transaction Finished", Rug ("install", "-y", "--download-only", "tr-a").Output);
			Assert.Contains (server.Log, l => l == "GET\t/" + rce + "/tr-b.rpm");
		}

		/// <summary>
		/// A refresh that fails on a patch file missing from the server leaves the next one
		/// reading the server again: the update server's, then the YUM repository's.
		/// </summary>
		[Fact]
		public void AMountAfterAMissingPatchFileReadsTheServerAgain ()
		{
			// Each pair is a service type and the part of its tree that holds repodata: the update
			// server's deb12 repo, then the yum root.
			foreach (string [] c in new [] { new [] { "nu", "/repo/deb12" }, new [] { "yum", "" } }) {
				string path = c [0] + "-" + Guid.NewGuid ().ToString ("N");
				Directory.Move (Path.Combine (server.Directory, c [0]), Path.Combine (server.Directory, path));
				string patches = Path.Combine (server.Directory, path + c [1] + "/repodata/patches.xml"), good = File.ReadAllText (patches);
				// The patch list now names a patch file the server does not have, so the first
				// mount fails.
				File.WriteAllText (patches, good.Replace ("tr-fix-1.xml", "tr-none.xml"));
				// Older than the file written back, so the cache does not answer for that one.
				File.SetLastWriteTime (patches, DateTime.Now.AddHours (-1));
				Assert.Equal (ProgressStatus.Failed, Mount (c [0], server.Uri + path, "name", path).Status);
				File.WriteAllText (patches, good);
				// With the good list back, the same URI and name must mount, which happens only if
				// the daemon reads patches.xml from the server again.
				Assert.Equal (ProgressStatus.Succeeded, Mount (c [0], server.Uri + path, "name", path).Status);
			}
		}

		[Fact]
		public void PackageBundleInstallsItsPackagesStaysAfterARestartAndIsVerifiedWhenTheyChange ()
		{
			// Mounting the server root as a talsario service offers the tr-bundles catalog.
			Assert.Equal (ProgressStatus.Succeeded, Mount ("talsario", server.Uri).Status);
			Rug ("subscribe", "tr-bundles");

			Assert.Contains ("Bundle transaction was successful", Rug ("bundle-install", "-y", "tr").Output);
			Assert.True (Installed ("tr-a") && Installed ("tr-b"));
			// After a restart the bundle must still be listed as installed, so it is kept across
			// daemon runs.
			daemon.Restart ();
			Assert.Matches (@"(?m)^TR\s+\| 1\s+\| package", Rug ("bundle-list", "-i").Output);

			// Removing one of the bundle's packages has the daemon verify the bundle again, and
			// the catalog listing then shows it with *.
			Assert.Equal (0, Rug ("remove", "-y", "tr-b").ExitCode);
			Assert.Matches (@"\* \| TR bundles \| TR\s+\| 1\s+\| package", Rug ("bundle-list", "-c").Output);
		}

		/// <summary>
		/// tr takes tr-c only to freshen it, though the patch bundle read after it takes it as it
		/// is; trb has tr-b alone; version 2 of tr leaves tr-a out.
		/// </summary>
		[Fact]
		public void PackageBundleKeepsItsOwnFlagsAndLeavesWhatAnotherBundleHas ()
		{
			// Adds tr-c to tr's payload with freshen="1" and appends a bundle trb holding only
			// tr-b; the catalog info below gets trb too, so it is offered.
			string doc = "repo/getBundleInfo/" + Daemon.Target, xml = File.ReadAllText (Path.Combine (server.Directory, doc)).Replace ("pkg-tr-b\"/></payload>",
				"pkg-tr-b\"/><package-ref id=\"pkg-tr-c\" freshen=\"1\"/></payload>").Replace ("</bundles>", "<bundle guid=\"bundle-tr-b\"><type>package</type><name>trb</name>" +
				"<displayName>TRB</displayName><description>tr-b</description><version>1</version><hidden>false</hidden><explorable>true</explorable><latest>true</latest>" +
				"<payload ostarget=\"" + Daemon.Target + "\"><package-ref id=\"pkg-tr-b\"/></payload></bundle></bundles>");
			server.Write (doc, xml);
			server.Write ("repo/getCatalogInfo", File.ReadAllText (Path.Combine (server.Directory, "repo/getCatalogInfo")).Replace ("</bundles>", "<bundle guid=\"bundle-tr-b\"/></bundles>"));
			Assert.Equal (ProgressStatus.Succeeded, Mount ("talsario", server.Uri).Status);
			Rug ("subscribe", "tr-bundles");
			Rug ("bundle-install", "-y", "tr");
			Rug ("bundle-install", "-y", "trb");
			// tr-c stays uninstalled because freshen only updates a package that is already there.
			Assert.True (Installed ("tr-a") && Installed ("tr-b") && !Installed ("tr-c"));
			// Installing tr-c, which tr only freshens, verifies the installed bundles.
			Assert.Equal (0, Rug ("install", "-y", "tr-c").ExitCode);
			// Both values are Installed, so the order in which the bundles come back does not
			// matter.
			Assert.Equal (new [] { (int) BundleStatus.Installed, (int) BundleStatus.Installed },
				Bundles.GetPublicBundles (Bundles.SystemCatalog).Where (b => b.Id.StartsWith ("bundle-tr")).Select (b => (int) b.Status));

			// Version 2 of tr drops tr-a; the first Replace matches only if tr's description ends
			// with "and tr-b".
			server.Write (doc, xml.Replace ("and tr-b</description><version>1", "and tr-b</description><version>2").Replace ("<package-ref id=\"pkg-tr-a\"/>", ""));
			// A refresh of every service reads version 2 before the upgrade.
			IProgress p = Services.Refresh ();
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
			Assert.Contains ("Successfully upgraded bundles", Rug ("bundle-upgrade", "-y").Output);
			Assert.False (Installed ("tr-a"));
			Assert.Contains ("Bundle transaction was successful", Rug ("bundle-remove", "-y", "tr").Output);
			// tr-b stays after tr is removed because trb still holds it.
			Assert.True (Installed ("tr-b"));
			// Removed here: Dispose erases the packages first, which can fail the removal.
			Rug ("bundle-remove", "-y", "trb");
		}

		[Fact]
		public void PatchBundleIsCopiedWhereOnlineUpdateLooksAndApplied ()
		{
			// A device without YaST's product database takes the default folder.
			Directory.Move (ProdDB, ProdDB + ".tr");
			Assert.Equal (ProgressStatus.Succeeded, Mount ("talsario", server.Uri).Status);
			Rug ("subscribe", "tr-bundles");

			Assert.Contains ("Bundle transaction was successful", Rug ("bundle-install", "-y", "tr-patch").Output);
			// The default online-update folder, used because the product database was moved aside
			// above.
			string mnt = "/var/lib/YaST2/you/mnt/";
			Assert.Equal ("tr-fix-1\n", File.ReadAllText (mnt + "patches/directory.3"));
			Assert.True (File.Exists (mnt + "rpm/noarch/tr-c.rpm") && File.Exists (mnt + "scripts/pre.sh"));
			// The prescript has run, as the log it writes shows.
			Assert.Equal ("pre-patch\n", File.ReadAllText ("/var/lib/YaST2/you/pre.log"));
			Assert.True (Installed ("tr-c"));
			// Dispose removes this bundle by editing the saved system catalog.
			Assert.Matches (@"(?m)^TR fix\s+\| 1\s+\| you-patch", Rug ("bundle-list", "-i").Output);
		}
	}

	/// <summary>
	/// How the package services read their servers' metadata: the YUM repomd and patches
	/// documents, the update server's repo index and the RCE package list.
	/// </summary>
	[Collection ("preferences")]
	public class RepositoryMetadataTests : IDisposable
	{
		/// <summary>
		/// Each instance gets a repodata folder under a fresh temporary folder; Dispose deletes the
		/// parent, and Repomd.Prefix is expected to be that parent.
		/// </summary>
		string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "tm-" + Guid.NewGuid ().ToString ("N"), "repodata")).FullName;

		static RepositoryMetadataTests ()
		{
			// Set by the daemon at start from its list of targets.
			DaemonProperties.Target = new OSTarget ("debian-12-x86_64", Arch.x86_64, "Debian", "server", new SUSEProduct [0]);
			// WebCache, which joins the repos' URLs, reads its preferences when first used.
			PreferenceManager.AutoregisterPreferences (typeof (WebCache).Assembly);
		}

		public void Dispose ()
		{
			Directory.Delete (Path.GetDirectoryName (dir), true);
		}

		string Write (string name, string xml)
		{
			string path = Path.Combine (dir, name);
			File.WriteAllText (path, xml);
			return path;
		}

		/// <summary>
		/// Builds a repomd with a primary entry carrying the given checksum and a patches entry;
		/// extra goes before the closing tag, so documents can differ in one checksum or one added
		/// entry.
		/// </summary>
		static string Repomd (string primaryChecksum, string extra = "")
		{
			return "<repomd xmlns='http://linux.duke.edu/metadata/repo'><revision>1</revision>" +
				"<data type='primary'><checksum type='sha256'>" + primaryChecksum + "</checksum><location href='repodata/p.xml.gz'/><timestamp>5</timestamp><size>1</size></data>" +
				"<data type='patches'><location href='repodata/patches.xml'/></data>" + extra + "</repomd>";
		}

		[Fact]
		public void RepomdGivesItsEntriesByTypeAndEqualsOnlyTheSameEntries ()
		{
			string path = Write ("repomd.xml", Repomd ("aa"));
			YumService.Repomd md = YumService.Repomd.FromXml (path);

			// Prefix is the folder above repodata, with a trailing slash; the entries' hrefs start
			// with repodata/.
			Assert.Equal (Path.GetDirectoryName (dir) + "/", md.Prefix);
			Assert.Equal ("repodata/patches.xml", md [YumService.RepomdEntryType.Patches].Location.Url);
			Assert.Equal (5, md [YumService.RepomdEntryType.Primary].timestamp);
			// A type the document does not list yields RepomdEntry.Empty rather than throwing.
			Assert.True (md [YumService.RepomdEntryType.Other].Equals (YumService.RepomdEntry.Empty));
			Assert.True (md.Equals (YumService.Repomd.FromXml (path)));
			// Write overwrites repomd.xml, and a different primary checksum alone breaks equality.
			Assert.False (md.Equals (YumService.Repomd.FromXml (Write ("repomd.xml", Repomd ("bb")))));
			// An added updateinfo entry makes FromXml throw InvalidOperationException.
			Assert.Throws<InvalidOperationException> (() => YumService.Repomd.FromXml (Write ("repomd.xml",
				Repomd ("aa", "<data type='updateinfo'><location href='repodata/u.xml'/></data>"))));

			YumService.PatchCollection patches = YumService.PatchCollection.FromXml (Write ("patches.xml",
				"<patches xmlns='http://novell.com/package/metadata/suse/patches'><patch id='p-1'><location href='repodata/p-1.xml'/></patch>" +
				"<patch id='p-2'><location href='repodata/p-2.xml'/></patch></patches>"));
			// Patches keep document order, each id paired with its location href.
			Assert.Equal (new [] { "p-1:repodata/p-1.xml", "p-2:repodata/p-2.xml" }, patches.Patches.Select (p => p.Id + ":" + p.Location.Url));
		}

		[Fact]
		public void RepoIndexKeepsTheReposOfThisTargetBelowTheBaseUrl ()
		{
			// Of four repos, b targets another system and c has no distro_target, so both are
			// dropped. The relative deb12 is joined under the base URL, the absolute /srv/d is
			// kept as it is, and d's absent priority reads as 0.
			ResolvableCatalog [] repos = NUService.ResolvableCatalogFromXml (new XmlTextReader (new StringReader (
				"<repoindex><repo alias='a' name='A' distro_target='debian-12-x86_64' priority='3' path='deb12'/>" +
				"<repo alias='b' name='B' distro_target='sles-10-i586' path='sles'/><repo alias='c' name='C' path='any'/>" +
				"<repo alias='d' name='D' distro_target='debian-12-x86_64' path='/srv/d'/></repoindex>")), "https://h/repo");

			Assert.Equal (new [] { "a|A|3|https://h/repo/deb12", "d|D|0|/srv/d" },
				repos.Select (r => string.Join ("|", r.Name, r.DisplayName, r.Priority, r.Id)));
		}

		[Fact]
		public void RcePackageTakesItsNewestUpdateAndLeavesOutOtherArches ()
		{
			RCECatalog catalog = new RCECatalog ();
			// Package p is ppc and is left out; a takes its newer update, epoch 1, 2.0-3, urgent,
			// over 1.0-1.
			ResolvableCatalog packages = RCEPackage.FromXml (new XmlTextReader (new StringReader (
				"<packages><package><name>a</name><arch>noarch</arch><history>" +
				"<update><epoch>1</epoch><version>2.0</version><release>3</release><filename>a-2.0-3.rpm</filename><importance>urgent</importance></update>" +
				"<update><version>1.0</version><release>1</release><filename>a-1.0-1.rpm</filename></update></history>" +
				"<requires><dep name='b' op='&gt;=' version='1.5'/></requires></package>" +
				"<package><name>p</name><arch>ppc</arch><history><update><version>1</version></update></history></package></packages>")), catalog);

			RCEPackage a = (RCEPackage) Assert.Single (packages.Cast<RCEPackage> ());
			Assert.Equal ("1:2.0-3 a-2.0-3.rpm Urgent", string.Format ("{0}:{1}-{2} {3} {4}", a.Epoch, a.Version, a.Release, a.RemoteFileName, a.Importance));
			// The parsed package points back to the catalog passed in.
			Assert.Same (catalog, a.Catalog);
			ResolvableDep dep = (ResolvableDep) Assert.Single (a.Requires.Cast<object> ());
			Assert.Equal ("b", dep.Name);
			Assert.Equal ("1.5", dep.Version);
			// The escaped op &gt;= reads as GreaterThanEquals.
			Assert.Equal (ResolvableOperation.GreaterThanEquals, dep.Operation);
		}

		[Fact]
		public void RceDepsWhoseVersionAndReleaseSplitTheSameDigitsStayApart ()
		{
			// Version 1 with release 23 and version 12 with release 3 share the digits 123 and
			// must not be taken as the same dependency.
			ResolvableCatalog packages = RCEPackage.FromXml (new XmlTextReader (new StringReader ("<packages>" +
				"<package><name>a</name><arch>noarch</arch><requires><dep name='x' op='&gt;=' version='1' release='23'/></requires></package>" +
				"<package><name>b</name><arch>noarch</arch><requires><dep name='x' op='&gt;=' version='12' release='3'/></requires></package></packages>")));

			// VersionToString keeps the dash, giving 1-23 and 12-3.
			Assert.Equal (new [] { "1-23", "12-3" }, packages.Cast<Package> ().Select (p => ((ResolvableDep) p.Requires.Cast<object> ().Single ()).VersionToString ()));
		}
	}
}
