/*
 * Runs one package change set: it checks that the cache drive and cache size limit can hold the
 * packages still to fetch, and rejects packages that are already installed unless reinstalls are
 * allowed. It then fetches every package that has no local file as one combined download. When
 * that download succeeds, it runs the backend transaction on a pool thread and waits for it. On
 * success it then writes history entries, restores rollback files, cleans the cache and may
 * restart. The caller sets installs, upgrades, removals and flags before Start. The static
 * Block/Allow pair is a process-wide lock that Start neither takes nor releases.
 */
using System;
using System.Collections;
using System.Threading;

using log4net;

using Mono.Unix;
using Utility=Novell.Talsario.Utility;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

/*
 * When the Transaction has been instantiated and all the pertinent
 * details have been set, the Start() method will begin processing.
 */
namespace Novell.Talsario.Taldeto.Packaging
{
	public class Transaction
	{
		private static readonly ILog log = LogManager.GetLogger(typeof (Transaction));
		/// <summary>
		/// Guards the static locked flag. It is also the monitor that Block waits on and Allow
		/// pulses, so there is one lock shared by every Transaction instance.
		/// </summary>
		private static object lockObject = new object();
		private static bool locked;

		MultiProgress downloadProgress = new MultiProgress("Downloading Packages");
		/// <summary>
		/// Taken from the backend when the object is built, so Backend.Current must already be set.
		/// Abort, MediaChanged, Start and Transact all report through this same object.
		/// </summary>
		TransactionProgress transactionProgress = Backend.Current.TransactionProgress ();
		
		private IResolvable[]            installs;
		private IResolvable[]            upgrades;
		private IResolvable[]            removals;

		private TransactionFlags flags;
		
		/// <summary>
		/// History entries are built before the backend runs and committed to PackageHistory only
		/// after it succeeds, so a failed run leaves no history.
		/// </summary>
		private ArrayList logEntries = new ArrayList();
		/// <summary>
		/// Handed to RollbackManager.RestoreFiles after a successful, non-dry-run transaction when
		/// rollback is enabled; nothing in this class fills it.
		/// </summary>
		private PackageHistoryFile[] restoreFiles;

		public Transaction ()
		{
			// The four-argument constructor chains here with this(), so every instance reacts when
			// the combined download stops.
			downloadProgress.Stopped += new ProgressUpdate (OnDownloadFinish);
		}

		public Transaction (IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals, TransactionFlags flags) : this ()
		{
			this.installs = installs;
			this.upgrades = upgrades;
			this.removals = removals;
			this.flags = flags;
		}
		
		public static bool IsBlocked {
			get {
				return Transaction.locked;
			}
		}		
		
		public Progress DownloadProgress {
			get { return downloadProgress; }
		}

		public TransactionProgress TransactionProgress {
			get { return transactionProgress; }
		}

		public IResolvable[] Installs {
			get { return installs; }
			set { installs = value; }
		}

		public IResolvable[] Upgrades {
			get { return upgrades; }
			set { upgrades = value; }
		}

		public IResolvable[] Removals {
			get { return removals; }
			set { removals = value; }
		}

		public TransactionFlags Flags {
			get { return flags; }
			set { flags = value; }
		}

		public PackageHistoryFile[] RestoreFiles {
			get { return restoreFiles; }
			set { restoreFiles = value; }
		}
		
		private bool RollbackEnabled {
			get { return PreferenceManager.GetBoolean("rollback"); }
		}
		
		public static void Block()
		{
			Block (true);
		}

		/// <summary>
		/// With throwex true, a held lock throws at once. With false, the caller waits until Allow
		/// pulses. The while loop re-checks the flag, because another waiter may take the lock
		/// between the pulse and this wake-up.
		/// </summary>
		public static void Block (bool throwex)
		{
			lock (Transaction.lockObject) {
				if (locked) {
					if (throwex)
						throw new ZenException (Utility.GettextCatalog.GetString ("A transaction is already in progress"));
					else
						while (locked)
							Monitor.Wait (lockObject);
				}
				locked = true;
			}
		}
		
		/// <summary>
		/// Clears the flag and wakes a single waiter; it does not check that the caller is the one
		/// that blocked.
		/// </summary>
		public static void Allow()
		{
			lock (Transaction.lockObject) {
				locked = false;
				Monitor.Pulse(Transaction.lockObject);
			}
		}

		/// <summary>
		/// Only Package items with a null FileName are returned, meaning packages not yet fetched.
		/// Non-Package resolvables such as patches, and all removals, are skipped.
		/// </summary>
		private Package[] GetPackagesToDownload ()
		{
			ArrayList packages = new ArrayList ();

			if (installs != null) {
				foreach (IResolvable r in installs) {
					Package p = r as Package;
					if (p != null && p.FileName == null)
						packages.Add (p);
				}
			}

			if (upgrades != null) {
				foreach (IResolvable r in upgrades) {
					Package p = r as Package;
					if (p != null && p.FileName == null)
						packages.Add (p);
				}
			}

			return (Package[]) packages.ToArray (typeof (Package));
		}

		private bool CheckDownloadSpace ()
		{
			long packageBytes = 0;

			foreach (Package pkg in GetPackagesToDownload ()) {
				packageBytes += pkg.FileSize;
			}

			// nothing to download
			if (packageBytes == 0)
				return true;

			// find the drive the cache directory is on
			string cacheLocation = PreferenceManager.GetString ("cache-directory");
			int match = 0;
			UnixDriveInfo cacheDrive = null;
 
			// Picks the drive whose mount name is the longest prefix of the cache path. For
			// example, with cache directory /var/cache/x and drives "/" and "/var", "/" matches
			// first with match=1, then "/var" wins with length 4.
			foreach (UnixDriveInfo dInfo in UnixDriveInfo.GetDrives ()) {

				if (cacheLocation.StartsWith (dInfo.Name) && dInfo.Name.Length > match) {
					match = dInfo.Name.Length;
					cacheDrive = dInfo;
				}
			}

			// couldn't find a drive, don't complain since we can't check
			if (cacheDrive == null) {
				return true;
			}

			// now check if we have the disk space
			if (packageBytes > cacheDrive.AvailableFreeSpace) {
				// The failure is reported on downloadProgress and false is returned; no exception
				// is thrown here.
				downloadProgress.Fail (String.Format ("Insufficient disk space.  {0} more bytes are needed.", packageBytes - cacheDrive.AvailableFreeSpace));
				return false;
			}

			// check if the cache will remain at its current size
			if (PreferenceManager.GetBoolean ("cache-max-size-hard-limit")) {
				// The cast to long comes before multiplying, so large limits do not overflow int;
				// for example, 4096 MB gives 4294967296 bytes.
				long maxCacheSize = (long) PreferenceManager.GetInteger ("cache-max-size-in-mb") * 1024 * 1024;
				long cacheSize = WebCache.GetSize();

				// Expires the cache only once and measures again; if it is still over the limit,
				// the check below fails.
				if ((packageBytes + cacheSize > maxCacheSize) && PreferenceManager.GetBoolean ("cache-cleanup-enabled")) {
					WebCache.Expire();
					cacheSize = WebCache.GetSize();
				}

				if (packageBytes + cacheSize > maxCacheSize) {
					downloadProgress.Fail (String.Format ("Insufficient cache size.  Current limit is {0}, need {1} more bytes", 
									      PreferenceManager.GetInteger ("cache-max-size-in-mb"), packageBytes + cacheSize - maxCacheSize));
					return false;
				}
			}

			return true;
		}
		
		// No need to install packages that are already installed
		private void CheckInstalledPackages ()
		{
			// AllowReinstalls skips the check.
			if ((flags & TransactionFlags.AllowReinstalls) != 0)
				return;
			
			// Throws on the first match. An upgrade entry that equals an installed package is
			// rejected with the same message as an install.
			if (installs != null) {
				foreach (IResolvable r in installs) {
					Package p = r as Package;
					if (p != null && PackageManager.InstalledPackages.Contains (p))
						throw new ZenException (Utility.GettextCatalog.GetString ("Package {0} is already installed."), p.ToString());
				}
			}

			if (upgrades != null) {
				foreach (IResolvable r in upgrades) {
					Package p = r as Package;
					if (p != null && PackageManager.InstalledPackages.Contains (p))
						throw new ZenException (Utility.GettextCatalog.GetString ("Package {0} is already installed."), p.ToString());
				}
			}
		}
		
		/// <summary>
		/// Cancels only during the download or while the backend waits for media. Once the backend
		/// transaction is running otherwise, this returns false and nothing is stopped.
		/// </summary>
		public bool Abort()
		{
			if (downloadProgress.Status == ProgressStatus.Running) {
				downloadProgress.Abort ("Transaction cancelled by user");
				log.Info ("Transaction was aborted by user");
				return true;
			}
			
			if (transactionProgress.MediaChangeRequired) {
				transactionProgress.Abort ("Transaction cancelled by user");
				return true;
			}
			
			return false;
		}

		public void MediaChanged()
		{
			// The wait flag is cleared before the backend is told to continue.
			if (transactionProgress.MediaChangeRequired) {
				transactionProgress.MediaChangeDone ();
				Backend.Current.MediaChanged (transactionProgress);
			}
			else {
				throw new ZenException ("Not waiting for media change");
			}
		}
		
		/// <summary>
		/// A start that throws fails the transaction, so its Stopped handlers run and the
		/// transaction lock is let go.
		/// </summary>
		public void Start()
		{
			try {
				StartDownloads ();
			} catch (Exception e) {
				transactionProgress.Fail (e, e.Message);
				throw;
			}
		}

		private void StartDownloads()
		{
			// A failed space check returns without throwing, so Start's catch does not run; the
			// failure is visible only on downloadProgress.
			if (!CheckDownloadSpace())
				return;

			// Runs after the space check, so an already-installed package is reported only when
			// the space check passes.
			CheckInstalledPackages ();
			
			// prepare download progress
			foreach (Package package in GetPackagesToDownload()) {
				Progress download = package.Fetch ();

				// Children added before a null fetch stay in downloadProgress, but Start is never
				// called on it.
				if (download == null)
					throw new ZenException (Utility.GettextCatalog.GetString ("Can not download package {0}."), package);

				downloadProgress.Add (download);
			}
			downloadProgress.Start ();
		}

		private void OnDownloadFinish (Progress progress)
		{
			// Runs when the combined download stops. The backend work goes to a pool thread so
			// this handler returns at once.
			if (progress.Status == ProgressStatus.Succeeded) {
				// A download-only transaction stops after downloading; the backend transaction never runs.
				if ((flags & TransactionFlags.DownloadOnly) > 0)
					transactionProgress.Finish();
				else
					ZenThreadPool.SharedPool.RunThread (new ThreadStart (Transact));
			}
			else {
				transactionProgress.Fail (progress.Exception, "Download failed: " + progress.Message);
			}
		}

		/// <summary>
		/// Log entries are built before the backend runs, because BuildAddEntry reads the installed
		/// set to tell an upgrade from an install, and BuildRemoveEntry backs up files that the
		/// removal will delete.
		/// </summary>
		private void Transact ()
		{
			try {
				// disable further shutdown requests
				ShutdownManager.Block ();

				if ((flags & TransactionFlags.DryRun) == 0)
					BuildLogEntries ();

				// Run the backend transaction
				Backend.Current.Transact (transactionProgress, installs, upgrades, removals, flags);
				// Blocks this pool thread until the backend stops the progress.
				ProgressStatus status = transactionProgress.WaitForStop ();
			
				// Always some cleanup work on success.  Rollback on failure when enabled.
				if (status == ProgressStatus.Succeeded) {
					if ((flags & TransactionFlags.DryRun) == 0) {
						if (RollbackEnabled)
							RollbackManager.RestoreFiles (restoreFiles);					
						CommitLogEntries();
					}
					if (PreferenceManager.GetBoolean ("cache-cleanup-enabled"))
						WebCache.Expire ();
				
					log.Info ("Transaction finished");
					
					// Restart on success
					if (RestartIsNeeded () && (flags & TransactionFlags.DryRun) == 0) {
						log.Info ("Transaction requires a restart.  TALDETO will restart in 30 seconds");
						// The 30-second wait and the restart happen while shutdown requests are
						// still blocked; Allow runs only in the finally block.
						Thread.Sleep(30 * 1000);
						ShutdownManager.Restart (false);
					}
				} else {
					log.Error ("Transaction failed: " + transactionProgress.GetError());
				}
			} catch (Exception e) {
				// The transaction fails, as a start that throws does, so its waiters go on.
				transactionProgress.Fail (e, e.Message);
				throw e;
			} finally {
				// re-allow shutdown requests
				ShutdownManager.Allow ();
			}
		}

		// A transaction requires a restart when it contains patches that require one
		private bool RestartIsNeeded ()
		{
			// Only Patch items in installs and upgrades are checked; removals never trigger a
			// restart.
			if (installs != null) {
				foreach (IResolvable ires in installs) {
					Patch patch = ires as Patch;
					if (patch != null && patch.RestartRequired)
						return true;
				}
			}

			if (upgrades != null) {
				foreach (IResolvable ires in upgrades) {
					Patch patch = ires as Patch;
					if (patch != null && patch.RestartRequired)
						return true;
				}
			}
			return false;
		}

		private void BuildLogEntries ()
		{
			if (installs != null) {
				// Installs and upgrades both go through BuildAddEntry, so each entry is classed by
				// what is installed now, not by which list it came from.
				foreach (IResolvable r in installs)
					BuildAddEntry (r);
			}

			if (upgrades != null) {
				foreach (IResolvable r in upgrades)
					BuildAddEntry (r);
			}

			if (removals != null) {
				foreach (IResolvable r in removals)
					BuildRemoveEntry (r);
			}
		}

		private void BuildAddEntry (IResolvable r)
		{
			Package pkgToAdd = r as Package;
			if (pkgToAdd == null)
				return;
			
			// An install-only package is always logged as Install. Otherwise the first installed
			// package with the same name becomes the old side; for example, installing foo 2 over
			// foo 1 logs Upgrade(foo 1 → foo 2).
			if (pkgToAdd.IsInstallOnly) {
				logEntries.Add(new PackageHistoryEntry (pkgToAdd.Name, PackageOperation.Install, DateTime.Now, null, pkgToAdd));
			}
			else {
				Package[] oldpkgs = PackageManager.InstalledPackages.LookupPackagesByName (pkgToAdd.Name);
			
				if (oldpkgs.Length > 0) {
					logEntries.Add(new PackageHistoryEntry (pkgToAdd.Name, PackageOperation.Upgrade, DateTime.Now, oldpkgs[0], pkgToAdd));
				}
				else {
					logEntries.Add(new PackageHistoryEntry (pkgToAdd.Name, PackageOperation.Install, DateTime.Now, null, pkgToAdd));
				}
			}			
		}

		private void BuildRemoveEntry (IResolvable r)
		{
			Package pkgToRemove = r as Package;
			if (pkgToRemove == null)
				return;

			PackageHistoryEntry entry = new PackageHistoryEntry (pkgToRemove.Name, PackageOperation.Removal, DateTime.Now, pkgToRemove, null);
			
			if (RollbackEnabled) {
				foreach (PackageFile pkgFile in pkgToRemove.Files) {
					UnixFileInfo fileInfo = new UnixFileInfo (pkgFile.Name);
					// we expect directories to not be the same size, but no need to back them up
					// we don't know about config files, and some rpms have config files that 
					// might not have anything to do with their name, so need to back them up all
					if (fileInfo.Exists && !fileInfo.IsDirectory && fileInfo.Length != pkgFile.Size) {
						// PackageHistoryFile is a struct, so each pass fills a fresh value that
						// AddFile receives.
						PackageHistoryFile pkgHistFile;
						pkgHistFile.Name = pkgFile.Name;
						pkgHistFile.BackupName = RollbackManager.BackupFile (pkgFile.Name);
						pkgHistFile.Target = null;
						pkgHistFile.Mode = fileInfo.Protection;
						entry.AddFile (pkgHistFile);
					}						
				}
			}
						
			logEntries.Add (entry);
		}

		private void CommitLogEntries ()
		{
			// Reached only after a successful non-dry-run transaction.
			foreach (PackageHistoryEntry entryToAdd in logEntries) {
				PackageHistory.AddEntry (entryToAdd);
			}
		}
	}
}
