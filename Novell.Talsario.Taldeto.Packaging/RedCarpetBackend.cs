/*
 * Keeps a local SQLite package database in step with the package catalogs, and runs external
 * helper programs under /usr/lib/taldeto that read and write that same database. Catalog events
 * subscribed in Initialize copy packages into the database, and each helper run is bracketed by
 * Database.GetLock and ReleaseLock. Results come back either by reading the database afterwards or
 * by parsing the helper's pipe-separated output lines. Dependency resolution and transactions
 * share one transactions table, so SqlTransaction.Lock serialises them. A transaction releases
 * that lock only when its helper finally stops, which can be after one or more media-change
 * restarts.
 */
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging {
	using System;
	using System.IO;
	using System.Text;
	using System.Collections;
	using System.Data;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using System.Threading;

	using log4net;
	using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
	using ICSharpCode.SharpZipLib.GZip;
	using Mono.Data.SqliteClient;
	using Novell.Talsario.Taldeto.Public;

	public class RedCarpetBackend : RPMBackend {
		protected static readonly ILog log = LogManager.GetLogger (typeof (RedCarpetBackend));
		/// <summary>
		/// Directory holding the helper executables; every RCProgress, RCResolverProgress and
		/// transaction run combines it with a helper name.
		/// </summary>
		private static string prefix = Path.Combine ("/usr/lib", "taldeto");
		/// <summary>
		/// Every helper receives this path as its first argument, so the helpers and this class
		/// work on the same SQLite file.
		/// </summary>
		public static string DatabasePath = Path.Combine ("/var", "lib/taldeto/taldeto.db");

		/// <summary>
		/// Hidden catalog whose rows GetInstalledPackages deletes and re-adds before the system
		/// query helper runs.
		/// </summary>
		private Catalog systemCatalog;
		private Catalog localCatalog;
		/// <summary>
		/// In-memory cache of packages found by QueryFile, made visible to the package manager by
		/// Initialize.
		/// </summary>
		private ResolvableCatalog localPackages;

		public RedCarpetBackend ()
		{
			string path = Path.GetDirectoryName (DatabasePath);
			if (! Directory.Exists (path))
				Directory.CreateDirectory (path);
			// Connection string in the Mono SQLite client format, opening the file as SQLite
			// version 3.
			Database.Open (String.Format ("URI=file:{0},Version=3", DatabasePath));
			// After a sleep/resume the existing tables are kept; on any other start they are
			// dropped, so CreateTables rebuilds an empty schema.
			if (! Daemon.IsSleepResume)
				Database.DropTables ();
			Database.CreateTables ();
			
			systemCatalog = new Catalog ("system", "System packages");
			systemCatalog.Id = "@system";
			systemCatalog.IsHidden = true;
			
			localPackages = new ResolvableCatalog ();
			localCatalog = new Catalog ("local", "Local packages");
			localCatalog.Id = "@local";
			localCatalog.IsHidden = true;

			ServiceManager.ServiceRemoved += new ServiceEventHandler (OnServiceRemoved);
		}

		/// <summary>
		/// Must run after the constructor, because it relies on localPackages and on the database
		/// opened there.
		/// </summary>
		public void Initialize ()
		{
			PackageManager.AddAvailablePackages (localPackages);

			BundleManager.CatalogAdded += new CatalogHandler (OnCatalogAdded);
			BundleManager.CatalogRemoved += new CatalogHandler (OnCatalogRemoved);
		}

		/// <summary>
		/// Records the catalog, then copies its packages into the database, either directly from a
		/// ResolvableCatalog or from the package bundles of any other catalog.
		/// </summary>
		void OnCatalogAdded (object o, Catalog catalog)
		{
			string catalogName = catalog.Name;
			// The display name is preferred for the log message when set; otherwise the internal
			// name is used.
			if (catalog.DisplayName != null) {
				catalogName = catalog.DisplayName;
			}
			log.Debug (String.Format ("Catalog '{0}' added, adding resolvables to database (if any)", catalogName));
			Database.AddCatalog (catalog);
			
			ResolvableCatalog rCatalog = catalog as ResolvableCatalog;
			if (rCatalog != null) {
				AddPackages (rCatalog);
			} else {
				// Bundles that are not PackageBundles are skipped, so such a catalog adds no
				// package rows.
				foreach (Bundle bundle in catalog.Bundles) {
					PackageBundle pkgBundle = bundle as PackageBundle;
					if (pkgBundle != null) {
						AddPackages (pkgBundle.Packages);
					}
				}
			}
		}

		/// <summary>
		/// Writes the catalog's current packages and subscribes to later changes. Each package's
		/// file name change is then written back, and packages added to or removed from the catalog
		/// later are mirrored in the database.
		/// </summary>
		void AddPackages (ResolvableCatalog catalog)
		{
			foreach (Package package in catalog) {
				package.FileNameChanged += OnPackageFileNameChanged;
			}
			
			catalog.Added += OnPackagesAddedToCatalog;
			catalog.Removed += OnPackagesRemovedFromCatalog;
			SqlPackage.AddPackages (catalog);
		}

		/// <summary>
		/// Only the catalog is removed from the database here; no package event handlers are
		/// detached.
		/// </summary>
		void OnCatalogRemoved (object o, Catalog catalog)
		{
			string catalogName = catalog.Name;
			if (catalog.DisplayName != null) {
				catalogName = catalog.DisplayName;
			}
			log.Debug (String.Format ("Catalog '{0}' removed, removing resolvables from database (if any)", catalogName));
			Database.RemoveCatalog (catalog);
		}

		void RemovePackages (ResolvableCatalog catalog)
		{
			foreach (Package package in catalog) {
				package.FileNameChanged -= OnPackageFileNameChanged;
			}
			
			SqlPackage.RemovePackages (catalog);
		}

		/// <summary>
		/// Same per-package subscription as AddPackages, applied to packages that join a catalog
		/// after it was first registered.
		/// </summary>
		void OnPackagesAddedToCatalog (object o, ICollection pkgs)
		{
			foreach (Package package in pkgs) {
				package.FileNameChanged += OnPackageFileNameChanged;
			}
			SqlPackage.AddPackages (pkgs);
		}

		/// <summary>
		/// Mirror of OnPackagesAddedToCatalog: detaches the file-name handler before the rows go,
		/// so later file-name changes are no longer written for these packages.
		/// </summary>
		void OnPackagesRemovedFromCatalog (object o, ICollection pkgs)
		{
			foreach (Package package in pkgs) {
				package.FileNameChanged -= OnPackageFileNameChanged;
			}
			
			SqlPackage.RemovePackages (pkgs);
		}

		/// <summary>
		/// Sender is cast with as, so a sender that is not a Package reaches WriteFileName as null.
		/// </summary>
		void OnPackageFileNameChanged (object o, EventArgs args)
		{
			SqlPackage.WriteFileName (o as Package);
		}

		public void LoadFromDatabase (ResolvableCatalog catalog)
		{
			LoadFromDatabase (typeof (SqlPackage), catalog);
		}

		/// <summary>
		/// Reads the catalog's rows as objects of the given type and sets each one's Catalog before
		/// adding them all to the catalog in one AddPackages call.
		/// </summary>
		public void LoadFromDatabase (Type type, ResolvableCatalog catalog)
		{
			ArrayList pkgs = SqlPackage.GetPackagesByCatalog (type, catalog);
			Package[] packages = new Package [pkgs.Count];
			int i = 0;
			foreach (Package package in pkgs) {
				package.Catalog = catalog;
				packages [i++] = package;
			}
			
			catalog.AddPackages (packages);
		}

		/// <summary>
		/// Prepares a value for a single-quoted helper argument: each ' becomes '\'' which closes
		/// the quote, adds an escaped quote and reopens it. For example, it's becomes it'\''s,
		/// giving 'it'\''s'. Null is returned unchanged.
		/// </summary>
		static string QuoteArgument (string value)
		{
			if (value == null) {
				return value;
			}
			return value.Replace ("'", "'\\''");
		}

		/// <summary>
		/// Resets the system catalog rows, runs the query-system helper against the database, then
		/// refreshes patch status. Helper failures are logged, not thrown; the method returns null.
		/// </summary>
		public override ResolvableCatalog GetInstalledPackages ()
		{
			log.Info ("Loading installed packages");
			Database.RemoveCatalog (systemCatalog);
			Database.AddCatalog (systemCatalog);
			try {
				Database.GetLock (false);
				// The RCProgress constructor that takes a file name starts the process at once, so
				// the next call only waits for it.
				RCProgress progress = new RCProgress (Path.Combine (prefix, "query-system"), DatabasePath);
				progress.WaitForStop ();
				log.Info ("Finished loading installed packages");
			} catch (Exception e) {
				log.Error ("Failed to load installed packages", e);
			} finally {
				Database.ReleaseLock (false);
			}
			UpdatePatchStatus ();
			return null;
		}

		public override Package QueryFile (string path)
		{
			// Find package by filename in current local packages.
			// Will find if local packages already have been loaded.
			foreach (Package package in localPackages.Query ("FileName", "is", path)) {
				return package;
			}
			
			// If not we consult Red Carpet...
			string uri = String.Format ("file://{0}", path);
			// The helper stores its result under the local catalog, so the catalog row has to
			// exist before it runs.
			if (Array.IndexOf (Database.GetCatalogIds (), "@local") == -1) {
				Database.AddCatalog (localCatalog);
			}

			try {
				Database.GetLock (false);
				RCProgress progress = new RCProgress (Path.Combine (prefix, "query-files"), String.Format ("'{0}' '{1}'", DatabasePath, QuoteArgument (uri)));
				progress.WaitForStop ();
			} finally {
				Database.ReleaseLock (false);
			}
			// The helper returns nothing directly; the package is read back from the database by
			// its file name.
			Package found = SqlPackage.GetPackageByFileName (path);
			if (found != null) {
				found.Catalog = localCatalog;
				// Caching the package makes the next QueryFile for the same path return from the
				// in-memory query without running the helper.
				localPackages.AddPackage (found);
			}
			return found;
		}

		/// <summary>
		/// Runs query-files on a directory URI tagged with the target catalog id, then reads back
		/// every package of that catalog from the database. The result includes packages already
		/// stored under that catalog, not only newly found ones.
		/// </summary>
		public override Package[] MountDirectory (Catalog catalog, string path, bool recursive)
		{
			string uri = String.Format ("file://{0}?recursive={1}", path, recursive ? "1" : "0");
			try {
				Database.GetLock (false);
				RCProgress progress = new RCProgress (Path.Combine (prefix, "query-files"), String.Format ("'{0}' '{1}' '{2}'", DatabasePath, QuoteArgument (uri), QuoteArgument (catalog.Id)));
				progress.WaitForStop ();
			} finally {
				Database.ReleaseLock (false);
			}

			ArrayList pkgs = SqlPackage.GetPackagesByCatalog (catalog);
			Package[] packages = new Package [pkgs.Count];
			int i = 0;
			foreach (Package package in pkgs) {
				package.Catalog = catalog;
				packages [i++] = package;
			}
			return packages;
		}

		/// <summary>
		/// The parse-metadata helper writes the parsed entries under the catalog id, and
		/// LoadFromDatabase then reads them back as resolvableType objects into the catalog.
		/// </summary>
		public override void ParseMetadata (string type, Type resolvableType, string uri, string path, Catalog catalog)
		{
			try {
				Database.GetLock (false);
				RCProgress progress = new RCProgress (Path.Combine (prefix, "parse-metadata"), String.Format ("'{0}' '{1}' '{2}' '{3}' '{4}'", DatabasePath, QuoteArgument (type), QuoteArgument (uri), QuoteArgument (path), QuoteArgument (catalog.Id)));
				progress.WaitForStop ();
			} finally {
				Database.ReleaseLock (false);
			}
			LoadFromDatabase (resolvableType, catalog as ResolvableCatalog);
		}

		private void OnServiceRemoved (Service service)
		{
			ServiceDelete (service.Uri);
		}

		/// <summary>
		/// Does nothing when the service-delete helper is not installed, so removing a service
		/// still succeeds without it.
		/// </summary>
		public override void ServiceDelete (string path)
		{
			if (! File.Exists (Path.Combine (prefix, "service-delete"))) {
				return;
			}

			try {
				Database.GetLock (false);
				RCProgress progress = new RCProgress (Path.Combine (prefix, "service-delete"), String.Format ("'{0}' '{1}'", DatabasePath, QuoteArgument (path)));
				progress.WaitForStop ();
			} finally {
				Database.ReleaseLock (false);
			}
		}

		/// <summary>
		/// Helper run that treats each numeric stdout line as a package id; Ids returns them in
		/// output order.
		/// </summary>
		class FindFileProgress : RCProgress {
			private ArrayList ids;
			public FindFileProgress (string file) :
				base(Path.Combine (prefix, "find-file"), String.Format ("'{0}' '{1}'", DatabasePath, QuoteArgument (file)))
			{
				ids = new ArrayList ();
			}

			public long [] Ids {
				get {
					return (long [])ids.ToArray (typeof (long));
				}
			}

			/// <summary>
			/// Replaces the base output handling: stderr lines are ignored, so lastError stays null
			/// and a failed run reports "Failed".
			/// </summary>
			protected override void Output (object sender, EventArgs a)
			{
				ProcessProgressArgs args = (ProcessProgressArgs)a;

				if (args.IsStdout) {
					// Should probably communicate in another way, fine for now
					try {
						long id = Int64.Parse (args.Line);
						ids.Add (id);
					} catch {
						// A non-numeric stdout line is handed to the base handler, which logs it
						// at debug level.
						base.Output (sender, a);
					}
				}
			}
		}

		/// <summary>
		/// Runs find-file for the file, then maps each returned id to packages already known to the
		/// package manager. Ids with no matching package add nothing; an id matching several
		/// packages adds each of them.
		/// </summary>
		public override Package [] FindFile (string file)
		{
			long [] ids = null;
			try {
				Database.GetLock (false);
				FindFileProgress progress = new FindFileProgress (file);
				progress.WaitForStop ();
				ids = progress.Ids;
			} finally {
				Database.ReleaseLock (false);
			}

			if (ids == null) {
				return null;
			}

			ArrayList pkgs = new ArrayList ();
			foreach (long id in ids) {
				foreach (Package pkg in PackageManager.Query ("Id", QueryType.Equal, id)) {
					pkgs.Add (pkg);
				}
			}
			return (Package[])pkgs.ToArray (typeof (Package));
		}

		/// <summary>
		/// Uses the stored file list when the database already has one; only an empty or missing
		/// list triggers the package-files helper, after which the database is read again.
		/// </summary>
		public override PackageFile[] FileList (Package package)
		{
			PackageFile [] files = Database.GetPackageFiles (package);

			if (files != null && files.Length > 0) {
				return files;
			}

			try {
				Database.GetLock (false);
				RCProgress p = new RCProgress (Path.Combine (prefix, "package-files"),
					String.Format ("'{0}' {1}", DatabasePath, package.Id));
				p.WaitForStop ();
			} finally {
				Database.ReleaseLock (false);
			}
			return Database.GetPackageFiles (package);
		}

		public override ResolverResult ResolveDependencies (
			IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals)
		{
			// The transaction lock is taken before Populate, and the database lock only after it,
			// because Populate takes the database lock itself. The releaseDBLock flag makes the
			// finally block release the database lock only when WaitForStop threw while it was
			// still held.
			ResolverResult result;
			bool releaseDBLock = false;
			try {
				SqlTransaction.Lock ();

				SqlTransaction.Populate (installs, upgrades, removals);
				RCResolverProgress rrp = new RCResolverProgress ();
				Database.GetLock (false);
				releaseDBLock = true;
				rrp.Start ();
				ProgressStatus status = rrp.WaitForStop ();
				Database.ReleaseLock (false);
				releaseDBLock = false;
				// On success the resolver's answer is read from the transactions table; on failure
				// the result carries the helper's stdout text as its message.
				if (status == ProgressStatus.Succeeded) {
					result = SqlTransaction.GetResult ();
				} else
					result = new ResolverResult (rrp.Message);
			} finally {
				SqlTransaction.Unlock ();
				if (releaseDBLock)
					Database.ReleaseLock (false);
			}
			
			return result;
		}

		/// <summary>
		/// Same sequence as ResolveDependencies, except the transactions table is emptied instead
		/// of filled and the resolver runs in verify mode.
		/// </summary>
		public override ResolverResult Verify ()
		{
			ResolverResult result;
			bool releaseDBLock = false;

			try {
				SqlTransaction.Lock ();
				SqlTransaction.Clean ();
				Database.GetLock (false);
				releaseDBLock = true;

				RCResolverProgress rrp = new RCResolverProgress (true);
				rrp.Start ();
				ProgressStatus status = rrp.WaitForStop ();
				Database.ReleaseLock (false);
				releaseDBLock = false;
				if (status == ProgressStatus.Succeeded) {
					result = SqlTransaction.GetResult ();
				} else
					result = new ResolverResult (rrp.Message);
			} finally {
				SqlTransaction.Unlock ();
				if (releaseDBLock)
					Database.ReleaseLock (false);
			}

			return result;
		}

		public override TransactionProgress TransactionProgress ()
		{
			return new RedCarpetTransactionProgress ();
		}

		public override void MediaChanged (TransactionProgress progress)
		{
			// Assumes the progress came from TransactionProgress () on this backend; another type
			// would make p null.
			RedCarpetTransactionProgress p = (progress as RedCarpetTransactionProgress);
			p.MediaChanged ();
		}

		public override void Transact (TransactionProgress progress,
			IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals, TransactionFlags flags)
		{
			// The transaction lock is released here only if the transaction does not start: else
			// the Stopped handler releases it when the helper finishes, so it stays held for the
			// whole asynchronous transaction, including waits for a media change.
			SqlTransaction.Lock ();
			try {
				SqlTransaction.Populate (installs, upgrades, removals);
				RedCarpetTransactionProgress p = (progress as RedCarpetTransactionProgress);
				IgnoreChanges = true;
				p.Stopped += delegate (Progress t) {
					IgnoreChanges = false;
					SqlTransaction.Unlock ();
				};
				p.Start (flags);
			} catch {
				IgnoreChanges = false;
				SqlTransaction.Unlock ();
				throw;
			}
		}

		/// <summary>
		/// Static, so GetInstalledPackages and any other caller can refresh patch status; it is
		/// skipped silently when the update-status helper is missing.
		/// </summary>
		public static void UpdatePatchStatus ()
		{
			string exe = Path.Combine (prefix, "update-status");
			
			if (! File.Exists (exe)) {
				return;
			}
			
			try {
				Database.GetLock (false);
				log.Info ("Updating status of patches...");
				RCProgress progress = new RCProgress (exe, DatabasePath);
				progress.WaitForStop ();
				log.Info ("Finished updating patch status");
			} catch (Exception e) {
				log.Error ("Failed to update patch status", e);
			} finally {
				Database.ReleaseLock (false);
			}
		}

		/// <summary>
		/// Returns the database file gzip-compressed, read under the database lock so a helper
		/// cannot write to it mid-copy.
		/// </summary>
		public override byte [] Dump ()
		{
			MemoryStream stream = new MemoryStream ();
			GZipOutputStream gz = new GZipOutputStream (stream);

			Database.GetLock (false);
			try {
				using (FileStream db = File.OpenRead (DatabasePath)) {
					byte [] buffer = new byte [32768];
					int read = 0, r;
					// Worked example for a 40000-byte file: the buffer fills at 32768 and is
					// written, one byte is read and written alone, and the remaining 7231 bytes
					// are written after the loop, giving 40000 in total. For a file of exactly
					// 32768 bytes, ReadByte returns -1, the loop breaks, and the check below skips
					// a second write.
					while ((r = db.Read (buffer, read, buffer.Length - read)) > 0) {
						read += r;
						if (read == buffer.Length) {
						// Write in as large chunks as possible because of the overhead in DeflaterOutputStream.Write ()
							gz.Write (buffer, 0, buffer.Length);
							int next = db.ReadByte ();
							if (next == -1)
								break;
							gz.WriteByte ((byte)next);
							read = 0;
						}
					}
					if (read > 0 && read < buffer.Length)
						gz.Write (buffer, 0, read);
				}
			} finally {
				Database.ReleaseLock (false);
				gz.Close ();
				stream.Close ();
			}
			// MemoryStream.ToArray still works after Close, and closing the gzip stream first
			// flushes the trailer into it.
			return stream.ToArray ();
		}

		/// <summary>
		/// Runs one helper process and turns its exit into Finish or Fail. Stderr lines of the form
		/// priority|message are logged by priority, and the last such message becomes the failure
		/// text.
		/// </summary>
		class RCProgress : ProcessProgress {
			private static readonly ILog log = LogManager.GetLogger (typeof (RCProgress));
			private string lastError;
			private bool catchStdout;

			public RCProgress () : this ("Red Carpet command")
			{
			}

			public RCProgress (string name) : base (name)
			{
				catchStdout = true;
			}

			/// <summary>
			/// Starts the process inside the constructor; callers only need WaitForStop.
			/// </summary>
			public RCProgress (string filename, string arguments) : this ()
			{
				Start (filename, arguments);
			}

			/// <summary>
			/// True from the (string) constructor onward; when false, stdout lines are not logged
			/// at all.
			/// </summary>
			public  bool CatchStdout {
				get { return catchStdout; }
				set { catchStdout = value; }
			}

			public void Start (string filename, string arguments)
			{
				Start (new ProcessStartInfo (filename, arguments));
			}

			public void Start (ProcessStartInfo info)
			{
				GotOutput += Output;
				StartInfo = info;
				Start ();
			}

			/// <summary>
			/// A failure with no recognised stderr message is reported as "Failed".
			/// </summary>
			protected override void OnExit (object sender, EventArgs args)
			{
				if (success) {
					Finish ();
				} else {
					Fail (lastError == null ? "Failed" : lastError);
				}
			}

			protected virtual void Output (object sender, EventArgs a)
			{
				ProcessProgressArgs args = (ProcessProgressArgs)a;
				if (args.IsStdout) {
					if (catchStdout) {
						log.Debug (args.Line);
					}
				} else {
					// Example: "2|disk full" is logged at info level and becomes lastError;
					// "5|retrying" is logged at debug level. A line without exactly one pipe, or
					// with a non-numeric priority, keeps priority -1 and is logged at info level
					// without changing lastError.
					int priority = -1;
					string line = args.Line;
					string [] pieces = args.Line.Split (new char [] { '|' });
					if (pieces.Length == 2) {
						try {
							priority = Convert.ToInt32 (pieces [0]);
							line = pieces [1];
							lastError = line;
						} catch (Exception) {
						}
					}
					if (priority < 4) {
						log.Info (line);
					} else {
						log.Debug (line);
					}
				}
			}
		}

		/// <summary>
		/// Codes in the first field of the transact helper's stdout lines; Unknown is used when
		/// that field is not an integer.
		/// </summary>
		enum TransactionStatus {
			Start = 0,
			Step = 1,
			Progress = 2,
			Failure = 3,
			Done = 4,
			Verify = 5,
			MediaChange = 10,
			Unknown = -1
		}
		
		/// <summary>
		/// Runs the transact helper once. It holds the database lock from Start until OnExit and
		/// turns stdout lines into progress updates, failures and media-change requests.
		/// </summary>
		class RCTransactionProgress : ProcessProgress {
			private static readonly ILog log = LogManager.GetLogger (typeof (RCTransactionProgress));
			/// <summary>
			/// Sequence number of the current step, kept so that ParseProgress can place in-step
			/// progress inside that step's share of the total.
			/// </summary>
			private int seqno;
			private int steps;
			private bool mediaChangeNeeded;
			private TransactionFlags transFlags;
			private MediaChangeRequired mediaRequiredHandlers;

			public RCTransactionProgress () : base ("Transaction")
			{
				steps = 0;
				GotOutput += Output;
			}

			/// <summary>
			/// Accessors are synchronised because handlers are added from the caller's thread while
			/// ParseMediaChange raises the event from output handling.
			/// </summary>
			public event MediaChangeRequired MediaRequired {
				[MethodImpl (MethodImplOptions.Synchronized)]
				add { mediaRequiredHandlers += value; }
				[MethodImpl (MethodImplOptions.Synchronized)]
				remove { mediaRequiredHandlers -= value; }
			}
			
			/// <summary>
			/// The lock taken in Start is released first, on every exit path. When a media change
			/// was requested, the progress is neither finished nor failed, so the outer transaction
			/// stays open until MediaChanged starts a new run.
			/// </summary>
			protected override void OnExit (object o, EventArgs args)
			{
				Database.ReleaseLock (false);

				if (mediaChangeNeeded) {
					log.Info ("Waiting for media change");
				} else if (!success && ! IsStopped) {
					// A failed run that has not already been stopped by a failure line gets a
					// generic message.
					Fail ("Unknown error");
				} else if (success) {
					Update (99, "Finishing...");
					
					// A dry run leaves the installed set unchanged, so no refresh is
					// triggered.
					if (transFlags != TransactionFlags.DryRun) {
						Backend.Current.OnInstalledPackagesChanged ();
					}
					
					Finish ();
				}
			}

			/// <summary>
			/// Builds the arguments after the quoted database path. Example: signatures not
			/// required, pretest preference off and no dry run give "'db' --nosignature
			/// --nopretest". A dry run adds --test instead, whatever the pretest preference.
			/// </summary>
			public void Start (TransactionFlags flags)
			{
				transFlags = flags;
				// Reset because MediaChanged starts a new run, and a flag left from the previous
				// one would make OnExit wait for media again.
				mediaChangeNeeded = false;
				Database.GetLock (false);
				ProcessStartInfo psi = new ProcessStartInfo (Path.Combine (prefix, "transact"));
				StringBuilder argsBuilder = new StringBuilder ();
				argsBuilder.AppendFormat ("'{0}'", DatabasePath);
				if (!PreferenceManager.GetBoolean ("require-signatures")) {
					argsBuilder.Append (" --nosignature");
				}
				
				if (flags == TransactionFlags.DryRun) {
					argsBuilder.Append (" --test");
				} else if ( ! PreferenceManager.GetBoolean ("run-transaction-test") ) {
					argsBuilder.Append (" --nopretest");
				}
				
				psi.Arguments = argsBuilder.ToString ();
				StartInfo = psi;

				// A helper that does not start never exits, so the lock is released here.
				try {
					Start ();
				} catch {
					Database.ReleaseLock (false);
					throw;
				}
			}

			void Output (object sender, EventArgs a)
			{
				ProcessProgressArgs args = (ProcessProgressArgs)a;
				if (args.IsStdout) {
					ParseProgressLine (args.Line);
				}
			}

			/// <summary>
			/// The first pipe-separated field selects the handler; each handler checks the field
			/// count itself. Codes not in the switch, such as 7, and non-numeric lines are logged
			/// as they are.
			/// </summary>
			void ParseProgressLine (string line)
			{
				string[] pieces = line.Split ('|');

				int code;
				try {
					code = Convert.ToInt32 (pieces [0]);
				} catch {
					code = -1;
				}

				TransactionStatus status = (TransactionStatus) code;

				switch (status) {
					case TransactionStatus.Start: 
						ParseStart (pieces);
						break;
					case TransactionStatus.Step:
						ParseStep (pieces);
						break;
					case TransactionStatus.Progress:
						ParseProgress (pieces);
						break;
					case TransactionStatus.Failure:
						ParseFailure (pieces);
						break;
					case TransactionStatus.Done:
						// Done with transaction
						
						// NOTE: Wait for exit status before calling Finish, to avoid calling
						// BundleManager.Refresh () twice, which will be triggered by the call to
						// backend.OnInstalledPackagesChanged (), in OnExit
						break;
					case TransactionStatus.Verify:  // Write log (info) message
						ParseVerify (pieces);
						break;
					case TransactionStatus.MediaChange:
						ParseMediaChange (pieces);
						break;
					default:
						// Output to log
						log.Info (line);
						break;
				}
			}

			/// <summary>
			/// Expects "0|steps", for example "0|12" sets steps to 12. Extra fields are logged but
			/// still parsed; fewer than two fields leave steps unchanged.
			/// </summary>
			private void ParseStart (string [] pieces)
			{
				if (pieces.Length != 2) {
					log.Info ("Can not parse transaction progress' start line");
				}
				if (pieces.Length < 2) {
					return;
				}
				try {
					steps = Convert.ToInt32 (pieces [1]);
				} catch (Exception) {
					log.Info ("Can not get the number of progress steps");
					return;
				}
				log.Info ("Transaction start, " + steps + " steps");
			}

			/// <summary>
			/// An empty or null package name gives "Preparing..." instead of a quoted name.
			/// </summary>
			string GetProgressString (string phase, string package)
			{
				if (package != null && package != String.Empty) {
					return String.Format ("{0} '{1}'", phase, package);
				}
				return phase + "...";
			}

			/// <summary>
			/// Expects "1|seqno|type|name". For example, "1|3|2|foo" with 10 steps shows "Install
			/// 'foo'" at (3-1)/10*100 = 20 percent. Types 0 and 1 both mean preparing, and an
			/// unknown type is shown as its number.
			/// </summary>
			private void ParseStep (string [] pieces)
			{
				string progress;
				int type;

				if (pieces.Length != 4) {
					log.Info ("Can not parse transaction progress' step line");
				}
				if (pieces.Length < 4) {
					return;
				}
				try {
					seqno = Convert.ToInt32 (pieces [1]);
					type = Convert.ToInt32 (pieces [2]);
				} catch (Exception) {
					log.Info ("Can not parse transaction progress' step line");
					return;
				}
				string packageName = pieces [3];

				switch (type) {
					case 0:
					case 1:
						progress = GetProgressString ("Preparing", packageName);
						break;
					case 2:
						progress = GetProgressString ("Install", packageName);
						break;
					case 3:
						progress = GetProgressString ("Removing", packageName);
						break;
					case 4:
						progress = GetProgressString ("Configuring", packageName);
						break;
					default:
						progress = type.ToString ();
						break;
				}
				// Without a start line, steps stays 0 and the step is only logged, not shown as
				// progress.
				if (steps > 0) {
					Update (((double)(seqno - 1) / (double)steps) * 100, progress);
				}
				log.Info ("Transaction step.  seqno " + seqno + " (" + progress + ")");
			}

			/// <summary>
			/// Adds within-step progress to the completed steps. With seqno 3, steps 10, done 50
			/// and total 100: 2/10 + (1/10)*(50/100) = 0.25, shown as 25 percent.
			/// </summary>
			void ParseProgress (string [] pieces)
			{
			    if (pieces.Length != 3) {
					log.Warn ("Can not parse transaction progress line");
					return;
				}
				int done, total;
				try {
					done = Convert.ToInt32 (pieces [1]);
					total = Convert.ToInt32 (pieces [2]);
				} catch (Exception) {
					log.Info ("Can not parse transaction progress line");
					return;
				}
 
				log.Info ("Transaction progress.  " + done + " of " + total);

				double progress = (double)(seqno - 1) / (double)steps;
				progress += (1.0 / (double)steps) * ((double)done / (double)total);
				Update (progress * 100);
			}

			/// <summary>
			/// Requires exactly two fields, so a failure message that itself contains a pipe is
			/// only warned about and does not fail the progress.
			/// </summary>
			void ParseFailure (string [] pieces)
			{
				if (pieces.Length != 2) {
					log.Warn ("Can not parse transaction failure line");
					return;
				}
				Fail (pieces [1]);
			}

			void ParseVerify (string [] pieces)
			{
				if (pieces.Length < 2) {
					log.Warn ("Can not parse transaction message line");
					return;
				}
				log.Info (pieces [1]);
			}
			
			/// <summary>
			/// Expects "10|label|message". It marks that a media change is pending, so OnExit waits
			/// instead of failing, then passes the label and message to the MediaRequired handlers.
			/// </summary>
			private void ParseMediaChange (string [] pieces)
			{
				if (pieces.Length < 3) {
					log.Warn ("Can not parse media change line");
					return;
				}
				
				log.Debug (String.Format ("Parsing media change line pieces: '{0}' '{1}' '{2}'", pieces [0], pieces [1], pieces [2]));
				
				mediaChangeNeeded = true;

				if (mediaRequiredHandlers != null) {
					mediaRequiredHandlers (pieces [1], pieces [2]);
				}
			}
		}
		
		/// <summary>
		/// Outer transaction progress that survives media changes: each Start runs a new helper
		/// process with the stored flags and hands it to Chain.
		/// </summary>
		class RedCarpetTransactionProgress : TransactionProgress {
			TransactionFlags flags;
			
			public RedCarpetTransactionProgress () : base ("Transaction")
			{
			}
			
			public void Start (TransactionFlags flags) {
				this.flags = flags;
				
				RCTransactionProgress progress = new RCTransactionProgress ();
				progress.MediaRequired += MediaReq;
				
				Chain (progress);
				
				progress.Start (flags);
			}
			
			/// <summary>
			/// Reuses the flags from the first Start, so a dry run stays a dry run after the media
			/// change.
			/// </summary>
			public void MediaChanged ()
			{
				Start (flags);
			}

			void MediaReq (string label, string msg)
			{
				MediaChange (label, msg);
			}
		}

		/// <summary>
		/// Runs resolve-dependencies without starting it; callers call Start themselves after
		/// taking the database lock. All stdout is collected and becomes the failure message.
		/// </summary>
		class RCResolverProgress : ProcessProgress {
			StringBuilder lines;

			public RCResolverProgress () : this (false)
			{
			}

			public RCResolverProgress (bool verify) : base ("Resolver Command")
			{
				lines = new StringBuilder ();

				ProcessStartInfo psi = new ProcessStartInfo (Path.Combine (prefix, "resolve-dependencies"));

				// Verify mode appends " 1" after the quoted database path; normal resolution
				// passes only the path.
				psi.Arguments = String.Format ("'{0}'{1}", DatabasePath, verify ? " 1" : "");
				GotOutput += Output;
				StartInfo = psi;
			}

			protected override void OnExit (object sender, EventArgs args)
			{
				if (success) {
					Finish ();
				} else {
					string errors = lines.ToString ();
					Fail (errors.Length > 0 ? errors : "Resolver Failed");
				}
			}

			void Output (object sender, EventArgs a)
			{
				ProcessProgressArgs args = (ProcessProgressArgs)a;

				// Only concerned with stdout, at the moment.
				if (args.IsStdout) {
					lines.Append (args.Line);
					lines.Append ('\n');
				}
			}
		}

		/// <summary>
		/// Owns the transactions table through which requests go to the resolver and transact
		/// helpers and answers come back. Lock and Unlock form a binary semaphore that is not
		/// reentrant: a second Lock on the same thread blocks until Unlock.
		/// </summary>
		sealed class SqlTransaction {
			/// <summary>
			/// Action codes stored in the transactions table's action column; install is 1, upgrade
			/// 2 and remove 0.
			/// </summary>
			const int PackageOpInstall = 1, PackageOpUpgrade = 2, PackageOpRemove = 0;

			static object padlock = new object ();
			static bool locked = false;
			
			SqlTransaction () { }

			public static void Lock ()
			{
				lock (padlock) {
					while (locked) {
						Monitor.Wait (padlock);
					}
					locked = true;
				}
			}

			public static void Unlock ()
			{
				lock (padlock) {
					locked = false;
					// Pulse wakes one waiting Lock call, which re-checks locked in its loop before
					// taking the lock.
					Monitor.Pulse (padlock);
				}
			}

			/// <summary>
			/// Drops and recreates the transactions table, so it always starts empty with the
			/// columns action, id and details.
			/// </summary>
			public static void Clean ()
			{
				string sql = "DROP TABLE transactions";
				IDbCommand command = Database.Connection.CreateCommand ();
				command.CommandText = sql;
				Database.GetLock (false);
				try {
					command.ExecuteNonQuery ();
				} catch (ApplicationException) {
					// this is ok if the table doesn't already exist
				} finally {
					Database.ReleaseLock (false);
					command.Dispose ();
				}

				sql = "CREATE TABLE transactions (action INTEGER, id INTEGER, details VARCHAR)";
				command = Database.Connection.CreateCommand ();
				Database.GetLock (false);
				try {
					command.CommandText = sql;
					command.ExecuteNonQuery ();
				} finally {
					Database.ReleaseLock (false);
					command.Dispose ();
				}
			}
						
			/// <summary>
			/// Refills the table with one row per resolvable: installs, then upgrades, then
			/// removals, with null arrays skipped. A single prepared command with two positional
			/// parameters is reused for every row. Commit runs in finally, so rows inserted before
			/// an exception are committed as well.
			/// </summary>
			public static void Populate (IResolvable [] installs, IResolvable [] upgrades, IResolvable [] removals)
			{
				Clean ();
				
				string sql = "INSERT INTO transactions (action, id) VALUES (?, ?)";
				using (IDbCommand command = Database.Connection.CreateCommand ()) {
					command.CommandText = sql;
					SqliteParameter action = new SqliteParameter (null, DbType.Int32);
					command.Parameters.Add (action);
					SqliteParameter id = new SqliteParameter (null, DbType.Int64);
					command.Parameters.Add (id);
					command.Prepare ();
					Database.Begin ();
					Database.GetLock (false);
					try {
						if (installs != null) {
							foreach (IResolvable r in installs) {
								action.Value = PackageOpInstall;
								id.Value = r.Id;
								command.ExecuteNonQuery ();
							}
						}
		
						if (upgrades != null) {
							foreach (IResolvable r in upgrades) {
								action.Value = PackageOpUpgrade;
								id.Value = r.Id;
								command.ExecuteNonQuery ();
							}
						}
		
						if (removals != null) {
							foreach (IResolvable r in removals) {
								action.Value = PackageOpRemove;
								id.Value = r.Id;
								command.ExecuteNonQuery ();
							}
						}
					} finally {
						Database.ReleaseLock (false);
						Database.Commit ();
					}
				}
			}
	
			/// <summary>
			/// Reads each row back as a ResolvedItem. Details are split on '|', an id that no
			/// lookup resolves throws, and action codes other than install or remove are printed to
			/// the console and left out of the result.
			/// </summary>
			public static ResolverResult GetResult ()
			{
				ArrayList items = new ArrayList ();
				string sql = "SELECT action, id, details FROM transactions";
				IDbCommand command = Database.Connection.CreateCommand ();
				command.CommandText = sql;
				Database.GetLock (true);
				try {
					IDataReader reader = command.ExecuteReader ();
	
					while (reader.Read ()) {
						ResolvedItem item = new ResolvedItem ();
						long id = reader.GetInt64(1);
						item.Resolvable = GetResolvableById (id);
						if (item.Resolvable == null) {
							throw new ZenException ("Failed to lookup resolvable with id '{0}'", id);
						}
						string details = reader.GetString (2);
						if (details != null) {
							item.Details = details.Split ('|');
						}
	
						int action = reader.GetInt32 (0);
						if (action == PackageOpInstall) {
							item.Type = ResolvedItemType.Install;
						} else if (action == PackageOpRemove) {
							item.Type = ResolvedItemType.Remove;
						} else {
							Console.WriteLine ("Invalid action {0}", action);
							continue;
						}
	
						items.Add (item);
					}
				} finally {
					Database.ReleaseLock (true);
					command.Dispose ();
				}
	
				return new ResolverResult ((ResolvedItem[])items.ToArray (typeof (ResolvedItem)));
			}
	
			/// <summary>
			/// Tries the in-memory package manager first, then the stored packages, patches,
			/// messages and scripts in that order; the first match wins, and null means none of
			/// them knows the id.
			/// </summary>
			private static IResolvable GetResolvableById (long id)
			{
				foreach (Package p in PackageManager.Query ("Id", QueryType.Equal, id)) {
					return p;
				}
	
				IResolvable pkg = SqlPackage.GetPackageById (id);
				if (pkg != null) {
					return pkg;
				}
				
				Patch patch = Patch.GetById (id);
				if (patch != null) {
					return patch;
				}
				
				Message message = Message.GetById (id);
				if (message != null) {
					return message;
				}
				
				Script script = Script.GetById (id);
				if (script != null) {
					return script;
				}
				
				return null;
			}
		}
	}
}
