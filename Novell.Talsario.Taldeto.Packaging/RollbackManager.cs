/*
 * Works out which packages to install and remove to return the system to its state at a given
 * date, and backs up and restores files. It also keeps a named list of checkpoints, held in a
 * static list and saved to a binary file. The static constructor loads the list once, and every
 * add or remove rewrites the whole file while holding a lock on that list. GetRollbackInfo reads
 * the package history and checks each old package against the installed and the available packages
 * before choosing what to reinstall.
 */
using System;
using System.Collections;
using System.IO;
using Mono.Unix.Native;

using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class RollbackManager
	{
		static readonly ILog log = LogManager.GetLogger (typeof (RollbackManager));

		/// <summary>
		/// BackupFile stores its copies here under random names.
		/// </summary>
		static readonly string BackupDirectory = "/var/lib/taldeto/rollback_files";
		/// <summary>
		/// Layout: an int32 count, then for each checkpoint a BinaryWriter string name followed by
		/// an int64 from DateTime.ToBinary.
		/// </summary>
		static readonly string CheckPointsFile = "/var/lib/taldeto/checkpoints";
		/// <summary>
		/// Also serves as the lock object. AddCheckPoint keeps it sorted newest first.
		/// </summary>
		static ArrayList checkpoints;
		
		public RollbackManager ()
		{
		}	
		
		/// <summary>
		/// A missing or unreadable file gives an empty list, so checkpoints is never null after
		/// this runs.
		/// </summary>
		static RollbackManager ()
		{
			LoadCheckPoints ();
		}
		
		public static CheckPoint[] CheckPoints {
			get { return (CheckPoint[]) checkpoints.ToArray (typeof (CheckPoint)); }
		}
	
		/// <summary>
		/// Returns the first non-installed package that matches the name, epoch, version, release
		/// and architecture exactly. Returns null when there is no match or dep is null.
		/// </summary>
		static Package FindAvailablePackage (ResolvableDep dep)
		{
			if (dep == null)
				return null;
			
			System.Collections.IEnumerable packages = PackageManager.Query (new object[] {
				"Name", "is", dep.Name, "and",
				"Epoch", "is", dep.Epoch, "and",
				"Version", "is", dep.Version, "and",
				"Release", "is", dep.Release, "and",
				"Arch", "is", dep.Arch, "and",
				"IsInstalled", "is", false});

			foreach (Package package in packages)
				return package;
			
			return null;
		}
		
		/// <summary>
		/// Version and Release are compared with string equality, so a null release only matches a
		/// null release.
		/// </summary>
		static Package FindInstalledPackage (ResolvableDep dep)
		{
			if (dep == null)
				return null;
			
			
			Package[] packages = PackageManager.InstalledPackages.LookupPackagesByName (dep.Name);
			if (packages == null)
				return null;
			
			foreach (Package package in packages)
				if (package.Epoch == dep.Epoch &&
				    package.Version == dep.Version &&
				    package.Release == dep.Release &&
				    package.Arch == dep.Arch)
					return package;
			
			return null;
		}
	
		/// <summary>
		/// Walks the history oldest first, so the oldest state of each package wins: the first
		/// entry of a name after the date tells its state then, and later entries for it are
		/// skipped.
		/// </summary>
		public static RollbackInfo GetRollbackInfo (DateTime date)
		{
			ResolvableCatalog installs = new ResolvableCatalog ();
			ResolvableCatalog removals = new ResolvableCatalog ();
			ArrayList files = new ArrayList ();
			Hashtable seen = new Hashtable ();

			PackageHistoryEntry[] entries = PackageHistory.GetEntries (date);

			foreach (PackageHistoryEntry entry in entries) {
				// Keyed by package name, so only the first entry for each name is acted on.
				if (seen.Contains (entry.Name))
					continue;
				seen [entry.Name] = entry;

				switch (entry.Operation) {
				case PackageOperation.Install:
					// Whichever build of the name is installed now, it was not there at the date.
					foreach (Package current in PackageManager.InstalledPackages.LookupPackagesByName (entry.Name))
						removals.AddPackage (current);
					break;
				
				case PackageOperation.Removal:
				case PackageOperation.Upgrade:
					// A package that is installed again as it was needs nothing.
					Package fetch = FindInstalledPackage (entry.Old) == null ? FindAvailablePackage (entry.Old) : null;
					// fetch is null when the old package is already installed or cannot be found.
					// In both cases the entry's backed-up files are not restored either.
					if (fetch != null) {
						installs.AddPackage (fetch);
						files.AddRange (entry.Files);
					}
					break;
				}
			}
			
			// Declared without new and filled field by field, which only compiles because
			// RollbackInfo is a struct. Any field added to it must be assigned here before the
			// return.
			RollbackInfo info;
				
			info.Installs = installs.ToArray ();
			info.Removals = removals.ToArray ();
			info.Files = (PackageHistoryFile[]) files.ToArray (typeof (PackageHistoryFile));
			
			return info;
		}
		
		/// <summary>
		/// Copies the file without overwriting to a new name made of 32 hex digits, and returns
		/// that path. The caller must keep the path in order to restore the file later.
		/// </summary>
		public static string BackupFile (string file)
		{
			if (!Directory.Exists (BackupDirectory))
				Directory.CreateDirectory (BackupDirectory);
				
			string dest= Path.Combine (BackupDirectory, Guid.NewGuid ().ToString ("N"));
			File.Copy (file, dest);
			return dest;
		}
		
		public static void RestoreFiles (PackageHistoryFile[] files)
		{
			if (files == null)
				return;
			
			foreach (PackageHistoryFile file in files) {
				if (file.Target != null) {
					// Entries with a Target are recreated as symlinks at Name, pointing to Target,
					// instead of being copied back.
					Syscall.symlink (file.Target, file.Name);
					continue;
				}
					
				// Overwrites whatever is at Name, then applies the recorded mode.
				File.Copy (file.BackupName, file.Name, true);
				Syscall.chmod (file.Name, file.Mode);
			}
		}
	
		/// <summary>
		/// Reads into a separate list and assigns it only after the whole file is read. Any
		/// exception is logged and leaves an empty list instead of a partial one.
		/// </summary>
		static void LoadCheckPoints ()
		{
			if (!File.Exists (CheckPointsFile)) {
				checkpoints = new ArrayList ();	
				return;
			}
			
			try {
				using (FileStream s = File.Open (CheckPointsFile, FileMode.Open)) {
					BinaryReader reader = new BinaryReader (s);
					int count = reader.ReadInt32 ();
					ArrayList loaded = new ArrayList ();
					for (int i = 0; i < count; i++) {
						string name = reader.ReadString ();
						// Pairs with ToBinary in SaveCheckPoints.
						DateTime date = DateTime.FromBinary (reader.ReadInt64 ());
						loaded.Add (new CheckPoint (name, date));
					}
					checkpoints = loaded;
				}
			} catch (Exception e) {
				log.Info ("Failed to load saved check points: " + e);
				checkpoints = new ArrayList ();	
			}
		}
	
		/// <summary>
		/// FileMode.Create truncates the old file. A null name is written as an empty string, so it
		/// comes back as "" when loaded.
		/// </summary>
		static void SaveCheckPoints ()
		{
			if (!Directory.Exists (Path.GetDirectoryName (CheckPointsFile)))
				Directory.CreateDirectory (Path.GetDirectoryName (CheckPointsFile));
			
			using (FileStream s = File.Open (CheckPointsFile, FileMode.Create)) {
				BinaryWriter writer = new BinaryWriter (s);
				writer.Write (checkpoints.Count);
				foreach (CheckPoint cp in checkpoints) {
					writer.Write (cp.Name == null ? String.Empty : cp.Name);
					writer.Write (cp.Date.ToBinary ());
				}
				writer.Flush ();
			}
		}
	
		/// <summary>
		/// Reversed order: a checkpoint with an earlier date sorts after a later one, which keeps
		/// the list newest first.
		/// </summary>
		class CheckPointSorter : IComparer
		{
			public int Compare (object a, object b)
			{
				CheckPoint x = (CheckPoint) a;
				CheckPoint y = (CheckPoint) b;
				
				if (x.Date < y.Date)
					return 1;
				
				if (x.Date == y.Date)
					return 0;
				
				return -1;
			}
		}
		
		public static void AddCheckPoint (string name)
		{
			// Uses local time.
			AddCheckPoint (name, DateTime.Now);
		}
		
		public static void AddCheckPoint (string name, DateTime when)
		{
			lock (checkpoints) {
				// LookupCheckPoint locks the same object again. This works because Monitor locks
				// are reentrant on the same thread.
				if (!LookupCheckPoint (name).Equals (CheckPoint.Empty))
					throw new ZenException ("Checkpoint with name '{0}' already exists", name);
				
				checkpoints.Add (new CheckPoint (name, when));
				checkpoints.Sort (new CheckPointSorter ());

				SaveCheckPoints ();
			}
		}
		
		public static void RemoveCheckPoint (CheckPoint cp)
		{
			lock (checkpoints) {
				// Removal relies on CheckPoint equality. If no entry matches, the list is
				// unchanged but the file is still rewritten.
				checkpoints.Remove (cp);

				SaveCheckPoints ();
			}
		}
		
		/// <summary>
		/// A linear search that returns the first checkpoint with that name, or CheckPoint.Empty if
		/// there is none.
		/// </summary>
		public static CheckPoint LookupCheckPoint (string name)
		{
			lock (checkpoints) {
				foreach (CheckPoint cp in checkpoints)
					if (cp.Name == name)
						return cp;
				return CheckPoint.Empty;
			}
		}
	}
}
