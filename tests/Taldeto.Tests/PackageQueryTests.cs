/*
 * Tests package queries in two ways. PackageQueryTests drives the running daemon: it builds rpm
 * packages in a fresh temporary folder, mounts them or a handmade zypp source as services, and
 * checks what rug and the remote IPackageManager report. Its Dispose erases packages a test may
 * have installed and unmounts the services whose URI points into the folder. It restarts the
 * daemon when the rpm database changed. PackageMatchingTests runs in this process instead: it
 * parses package XML with ZenPackage.FromXml and calls the backend's version comparison and
 * ResolvableQuery directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Public;
using Xunit;
using static Taldeto.Tests.Daemon;
using PackageInfo = Novell.Talsario.Taldeto.Packaging.Public.PackageInfo;

namespace Taldeto.Tests
{
	/// <summary>
	/// Package queries through rug and remoting, on .rpm files built here: tq-alpha 1.2-3
	/// provides tq-feature = 2.0, requires tq-base >= 1.0 and conflicts with tq-beta &lt; 2.0;
	/// tq-beta 1.5-1 provides tq-base = 1.5. The zypp source beside them has one patch, one
	/// pattern and one product.
	/// </summary>
	[Collection ("daemon")]
	public class PackageQueryTests : IDisposable
	{
		Daemon daemon;
		/// <summary>
		/// Each test gets its own folder, since xUnit builds the class anew per test. Every built
		/// package and the zypp source go under it, and Dispose deletes it.
		/// </summary>
		string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "tq-" + Guid.NewGuid ().ToString ("N"))).FullName;
		string rpms;

		public PackageQueryTests (Daemon daemon)
		{
			this.daemon = daemon;
			daemon.Start ();
			rpms = Path.Combine (dir, "rpms");
			// tq-alpha's dependencies point at tq-beta: it requires tq-base, which tq-beta 1.5
			// provides, and it conflicts with tq-beta below 2.0.
			Build ("tq-alpha", "1.2-3", "Provides: tq-feature = 2.0", "Requires: tq-base >= 1.0", "Conflicts: tq-beta < 2.0");
			Build ("tq-beta", "1.5-1", "Provides: tq-base = 1.5");
		}

		public void Dispose ()
		{
			// rpm -e fails for a package that isn't installed, so erased is true only if at least
			// one of the two was actually removed.
			bool erased = false;
			foreach (string name in new [] { "tq-beta", "tq-gamma" })
				erased |= Run.Program ("rpm", "--dbpath /var/lib/rpm -e --nodeps " + name).ExitCode == 0;
			Directory.Delete (dir, true);
			// Start makes sure the daemon answers before its services are listed and unmounted.
			daemon.Start ();
			foreach (IService s in Services.Services) {
				// Only services mounted from this test's folder are unmounted; any others stay.
				if (s.Uri.Contains (dir))
					Services.Unmount (s.Uri);
			}
			// The rpm database changed, so the Packages file is touched and the daemon restarted,
			// and the system catalog drops the erased package.
			if (erased)
				daemon.RpmDatabaseChanged ();
		}

		void Build (string name, string evr, params string [] deps)
		{
			// Version and release come from splitting evr at its '-', so "1.2-3" gives Version 1.2
			// and Release 3. The dependency lines follow, and %files is left empty.
			Run.RpmBuild (dir, rpms, name, string.Format ("Name: {0}\nVersion: {1}\nRelease: {2}\nSummary: {0}\nLicense: GPL\n" +
				"BuildArch: noarch\n{3}\n%description\n{0}\n%files\n", name, evr.Split ('-') [0], evr.Split ('-') [1], string.Join ("\n", deps)));
		}

		/// <summary>
		/// A zypp source with one patch, one pattern and one product, and no packages.
		/// </summary>
		void MountZyppSource ()
		{
			string repodata = Directory.CreateDirectory (Path.Combine (dir, "zypp/repodata")).FullName;
			// repomd.xml points at the patches, pattern and product files, and the patches list in
			// turn points at patch.xml.
			File.WriteAllText (Path.Combine (repodata, "repomd.xml"), "<repomd xmlns='http://linux.duke.edu/metadata/repo'>" +
				"<data type='patches'><location href='repodata/patches.xml'/></data>" +
				"<data type='pattern'><location href='repodata/pattern.xml'/></data>" +
				"<data type='product'><location href='repodata/product.xml'/></data></repomd>");
			File.WriteAllText (Path.Combine (repodata, "patches.xml"), "<patches><patch id='tq-patch-1'><location href='repodata/patch.xml'/></patch></patches>");
			// Each kind file names its item tq-KIND with version 1 and release 2, which rug prints
			// as 1-2.
			foreach (string kind in new [] { "patch", "pattern", "product" })
				File.WriteAllText (Path.Combine (repodata, kind + ".xml"), string.Format ("<{0}><name>tq-{0}</name><version ver='1' rel='2'/>" +
					"<arch>noarch</arch><category>recommended</category><summary>{0}</summary></{0}>", kind));
			// Mount waits until the progress stops. The service is named tq-zypp, the name the
			// patches table shows.
			Assert.Equal (ProgressStatus.Succeeded, Mount ("zypp", "dir://" + dir + "/zypp", "name", "tq-zypp").Status);
		}

		[Fact]
		public void ModuleLoadsAndTheRpmDatabaseIsTheSystemCatalog ()
		{
			string [] types = Services.ServiceTypes.Select (t => t.Name).ToArray ();
			// Except leaves the expected type names that are missing, so an empty result means all
			// five service types are registered.
			Assert.Empty (new [] { "mount", "yum", "nu", "zypp", "rce" }.Except (types));

			// --nodeps installs tq-beta alone into the system rpm database; the daemon sees it
			// only after RpmDatabaseChanged restarts it.
			Assert.Equal (0, Run.Program ("rpm", "--dbpath /var/lib/rpm -i --nodeps " + rpms + "/tq-beta.rpm").ExitCode);
			daemon.RpmDatabaseChanged ();

			// The query rug's PackageCommand.FindPackageOnSystem sends.
			PackageInfo found = Assert.Single (Packages.Query ("Name", "is", "tq-beta", "and", "IsInstalled", "is", true));
			Assert.Equal ("1.5-1", found.Version);
			// rug marks the installed package with "i" under the system catalog.
			Assert.Matches (@"i \| system\s+\| tq-beta\s+\| 1\.5-1", daemon.Rug ("what-provides", "tq-base").Output);
		}

		[Fact]
		public void MountedDirectoryOfRpmsIsACatalogThatARefreshReadsAgain ()
		{
			Assert.Equal (ProgressStatus.Succeeded, Mount ("mount", "file://" + rpms).Status);

			// The catalogs table lists the new catalog, named rpms after its folder, with Yes in
			// its first column.
			Assert.Matches (@"Yes\s+\| rpms\s+\| rpms", daemon.Rug ("catalogs").Output);
			// The query rug's PackageCommand.FindLatestPackage sends.
			PackageInfo found = Assert.Single (Packages.Query ("Name", "is", "tq-alpha", "and", "IsInstalled", "is", false,
				"and", "IsSubscribed", "is", true));
			// A package from a mounted folder reports the path of its .rpm file as Filename.
			Assert.Equal (rpms + "/tq-alpha.rpm", found.Filename);

			// tq-gamma is built after the mount, so only the refresh can reveal it.
			Build ("tq-gamma", "1.0-1");
			IProgress p = Services.Refresh (Services.Services.First (s => s.Uri.Contains (rpms)));
			Daemon.WaitUntil (() => p.IsStopped, "the refresh");
			// After the refresh tq-alpha must still appear exactly once, not twice.
			Assert.Single (Packages.Query ("Name", "is", "tq-alpha"));
			Assert.Single (Packages.Query ("Name", "is", "tq-gamma"));
			// The install runs with require-signatures off. The saved value is lower-cased like
			// the "false" passed below and put back afterwards.
			string signatures = Daemon.Activate<IPreferenceManager> ("IPreferenceManager").GetValue ("require-signatures").ToString ().ToLower ();
			daemon.Rug ("set-prefs", "require-signatures", "false");
			ProcessResult r = daemon.Rug ("install", "-y", "tq-gamma");
			daemon.Rug ("set-prefs", "require-signatures", signatures);
			// A successful install ends its output with this line.
			Assert.EndsWith ("Transaction Finished\n", r.Output);
		}

		[Fact]
		public void DependencySearchesPrintTablesForANameOrANameWithAVersion ()
		{
			// The bare folder path is mounted here, with no URI scheme.
			Assert.Equal (ProgressStatus.Succeeded, Mount ("mount", rpms).Status);

			Assert.Matches (@"\| tq-beta\s+\| 1\.5-1\s+\| = 1\.5", daemon.Rug ("what-provides", "tq-base").Output);
			// A name with a version is quoted to stay one shell word; tq-alpha's requirement >=
			// 1.0 matches the asked tq-base >= 1.0.
			Assert.Matches (@"\| tq-alpha\s+\| 1\.2-3\s+\| >= 1\.0", daemon.Rug ("what-requires", "'tq-base >= 1.0'").Output);
			Assert.Matches (@"\| tq-alpha\s+\| 1\.2-3\s+\| < 2\.0", daemon.Rug ("what-conflicts", "'tq-beta < 3'").Output);
			// tq-beta provides tq-base = 1.5, which fails > 2.0, so rug prints its no-match line.
			Assert.Equal ("--- No matches ---\n", daemon.Rug ("what-provides", "'tq-base > 2.0'").Output);
			Assert.Equal ("--- No matches ---\n", daemon.Rug ("what-requires", "tq-nosuch").Output);
		}

		[Fact]
		public void PatchPatternAndProductListsAndUnknownNames ()
		{
			// Before the zypp source is mounted, no patches are known.
			Assert.Equal ("No patches found.\n", daemon.Rug ("patches").Output);

			MountZyppSource ();
			Assert.Matches (@"tq-zypp\s+\| tq-patch\s+\| 1-2\s+\| recommended", daemon.Rug ("patches").Output);
			Assert.Matches (@"\| tq-pattern\s+\| 1-2", daemon.Rug ("patterns").Output);
			Assert.Matches (@"\| tq-product\s+\| 1-2", daemon.Rug ("products").Output);
			foreach (string kind in new [] { "patch", "pattern", "product" }) {
				// Each info command prints the name, the version-release and the arch lines.
				Assert.Matches ("Name: tq-" + kind + "\nVersion: 1-2\nArch: noarch\n", daemon.Rug (kind + "-info", "tq-" + kind).Output);
				ProcessResult r = daemon.Rug (kind + "-info", "tq-nosuch");
				// An unknown name exits with 1 and writes the error to standard error, worded
				// after the kind.
				Assert.Equal (1, r.ExitCode);
				Assert.Equal ("ERROR: No " + kind + " with name 'tq-nosuch' was found\n", r.Error);
			}
		}

		[Fact]
		public void DumpWritesTheDatabaseGzipped ()
		{
			string file = Path.Combine (dir, "dump");
			Assert.Equal (0, daemon.Rug ("dump", file).ExitCode);

			// A SQLite database file starts with the header "SQLite format 3", so the first
			// decompressed line starts with it.
			using (StreamReader r = new StreamReader (new GZipStream (File.OpenRead (file), CompressionMode.Decompress)))
				Assert.StartsWith ("SQLite format 3", r.ReadLine ());
		}
	}

	/// <summary>
	/// The rules the searches rest on, in the packaging module: RPM version order and the
	/// dependency matching of ResolvableQuery.
	/// </summary>
	public class PackageMatchingTests
	{
		/// <summary>
		/// Runs once before any test of the class; both settings are static and stay set for the
		/// rest of the process.
		/// </summary>
		static PackageMatchingTests ()
		{
			// The daemon's backend, without the database its constructor opens.
			Backend.Current = (Backend) FormatterServices.GetUninitializedObject (typeof (RedCarpetBackend));
			// Set by the daemon at start; packages read it when they are parsed.
			if (DaemonProperties.Target == null)
				DaemonProperties.Target = OSTarget.Empty;
		}

		static ResolvableCatalog Parse (string xml)
		{
			// Wraps the fragments in one packages element so that FromXml reads them as a single
			// catalog.
			return ZenPackage.FromXml (new XmlTextReader (new StringReader ("<packages>" + xml + "</packages>")));
		}

		static int Compare (string a, string b)
		{
			// The two versions become two packages named p; the result is the backend's comparison
			// of the first against the second.
			Package [] p = Parse (Xml (a) + Xml (b)).Cast<Package> ().ToArray ();
			return Backend.Current.CompareVersion (p [0], p [1]);
		}

		static string Xml (string evr)
		{
			// VersionFromString splits "epoch:version-release", so "1:1.0-3" gives epoch 1,
			// version 1.0 and release 3. When Release is null, no release element is written.
			ResolvableDep d = ResolvableDep.VersionFromString (evr);
			return string.Format ("<package><name>p</name><epoch>{0}</epoch><version>{1}</version>{2}</package>",
				d.Epoch, d.Version, d.Release == null ? "" : "<release>" + d.Release + "</release>");
		}

		/// <summary>
		/// The names of the packages whose field has the dependency "name [op version]", as
		/// IPackageManager.WhatProvides and its siblings ask.
		/// </summary>
		static string [] Matching (ResolvableCatalog packages, string field, string dep)
		{
			// dep is "name" or "name op version"; "cap > 1.5", for example, splits into cap, > and
			// 1.5. With a name alone the operation is "any" and VersionFromString gets null.
			string [] parts = dep.Split (' ');
			ResolvableDep d = ResolvableDep.VersionFromString (parts.Length > 1 ? parts [2] : null);
			d.Name = parts [0];
			d.Operation = ResolvableDep.OperationFromString (parts.Length > 1 ? parts [1] : "any");
			// Asks for packages whose list in the named field holds a dependency that satisfies d.
			return packages.Query (field, "is", d).Cast<Package> ().Select (p => p.Name).ToArray ();
		}

		[Fact]
		public void VersionsCompareByEpochThenRpmSegmentsThenReleaseWhenBothHaveOne ()
		{
			// The epoch decides first: 1:1.0 beats 2.0, which has no epoch.
			Assert.True (Compare ("1:1.0", "2.0") > 0);
			// Numeric segments compare as numbers, so 10 beats 9.
			Assert.True (Compare ("1.10", "1.9") > 0);
			// At the third segment a number meets a letter, and the number wins: 1.0.1 > 1.0a.
			Assert.True (Compare ("1.0.1", "1.0a") > 0);
			// Releases count when both sides have one: 9 < 10.
			Assert.True (Compare ("1.0-9", "1.0-10") < 0);
			// A version without a release equals the same version with any release.
			Assert.Equal (0, Compare ("1.0", "1.0-3"));
		}

		[Fact]
		public void DependencyQueriesTestTheDependencyVersionAgainstTheAskedOne ()
		{
			// old provides cap = 1.5; new provides cap = 2:1.0 and requires old.
			ResolvableCatalog packages = Parse (
				"<package><name>old</name><version>1</version><provides><dep name='cap' op='=' version='1.5'/></provides></package>" +
				"<package><name>new</name><version>1</version><provides><dep name='cap' op='=' epoch='2' version='1.0'/></provides>" +
				"<requires><dep name='old'/></requires></package>");

			// With no operator, every provider of cap matches, in catalog order.
			Assert.Equal (new [] { "old", "new" }, Matching (packages, "Provides", "cap"));
			// 2:1.0 is above 1.5 because of its epoch, so only new matches.
			Assert.Equal (new [] { "new" }, Matching (packages, "Provides", "cap > 1.5"));
			// 2:0 has epoch 2. The epochless 1.5 is below it, while 2:1.0 is not.
			Assert.Equal (new [] { "old" }, Matching (packages, "Provides", "cap < 2:0"));
			// Equality needs the same epoch and version, so only old's 1.5 matches.
			Assert.Equal (new [] { "old" }, Matching (packages, "Provides", "cap = 1.5"));
			Assert.Equal (new [] { "new" }, Matching (packages, "Requires", "old"));
			// Neither package declares a conflict.
			Assert.Empty (Matching (packages, "Conflicts", "cap"));
		}

		/// <summary>
		/// The managed order is the one used when librpm cannot be loaded.
		/// </summary>
		[Fact]
		public void ManagedVersionOrderTreatsSeparatorsAndLettersAsLibrpmDoesAndParsingLeavesTheEpochColon ()
		{
			// VercmpManaged is private and reached by reflection. It is called on the backend the
			// static constructor made without running its constructor.
			MethodInfo managed = typeof (RPMBackend).GetMethod ("VercmpManaged", BindingFlags.NonPublic | BindingFlags.Instance);
			Func<string, string, int> vercmp = (a, b) => (int) managed.Invoke (Backend.Current, new object [] { a, b });
			// A trailing separator loses to a further segment: "1." < "1.0".
			Assert.True (vercmp ("1.", "1.0") < 0);
			// '_' and '.' both act as separators, so the two strings compare equal.
			Assert.Equal (0, vercmp ("1_0", "1.0"));
			// Letter segments compare by character code, and 'a' (97) is above 'B' (66).
			Assert.True (vercmp ("1.0a", "1.0B") > 0);

			int epoch;
			string version, release;
			((RPMBackend) Backend.Current).ParseVersion ("2:1.0-3", out epoch, out version, out release);
			// ParseVersion splits "2:1.0-3" into epoch 2, version 1.0 and release 3, with no colon
			// left in the version.
			Assert.Equal ("2 1.0 3", epoch + " " + version + " " + release);
		}

		[Fact]
		public void NotEqualToInvertsTheInstalledAndArchTermsAndAnArchAfterAUserStringCounts ()
		{
			ResolvableCatalog packages = Parse ("<package><name>a</name><arch>noarch</arch></package><package><name>b</name><arch>x86_64</arch></package>");
			// a (noarch) is marked installed; b (x86_64) is not.
			packages.LookupPackagesByName ("a") [0].IsInstalled = true;

			// != on IsInstalled returns the packages that are not installed.
			Assert.Equal (new [] { "b" }, packages.Query ("IsInstalled", "!=", true).Cast<Package> ().Select (p => p.Name));
			Assert.Equal (new [] { "b" }, packages.Query ("Arch", "!=", Arch.noarch).Cast<Package> ().Select (p => p.Name));
			// An Arch term that follows a UserString term still counts as the query naming an
			// arch.
			Assert.True (ResolvableQuery.QuerySpecifiedArch (new object [] { "UserString", "is", "foo.bar", "and", "Arch", "is", Arch.x86_64 }));
		}
	}
}
