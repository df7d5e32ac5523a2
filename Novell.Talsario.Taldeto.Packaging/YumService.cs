using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using Mono.Unix.Native;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

using log4net;

namespace Novell.Talsario.Taldeto.Packaging
{
	//
	// A class for handling Yum repositories of rpm packages    
	//
	public class YumService : Service
	{
		protected bool disposed = false; 
		private WebCache cache;
		private ResolvableCatalog catalog;
		private MultiProgress refreshProgress;
		
		public YumService() : base()
		{
			cache = new WebCache ();
		}

		/////
		// xml format and serialization
		/////
		[XmlRoot("repomd", Namespace="http://linux.duke.edu/metadata/repo")]
		public struct Repomd
		{
			[XmlIgnore]
			public static Repomd Empty = new Repomd();

			[XmlElement ("data")]
			public RepomdEntry[] Entries;

			// relative path to data directory from base https:// directory
			[XmlIgnore]
			public string Prefix;

			// return an entry by type
			public RepomdEntry this [RepomdEntryType type] 
			{
				get {
					foreach (RepomdEntry entry in Entries)
						if (entry.Type == type)
							return entry;
					return RepomdEntry.Empty;
				}
			}

			/// <summary>
			/// Compares entry sets by type, ignoring order; a null Entries never equals anything,
			/// not even another null. Used to skip refreshes when the metadata hasn't changed.
			/// </summary>
			public override bool Equals (object o)
			{
				if (!(o is Repomd))
					return false;

				Repomd that = (Repomd) o;
				if (Entries != null) {
					if (that.Entries == null || Entries.Length != that.Entries.Length)
						return false;
				} else if (that.Entries == null)
					return false;

				foreach (RepomdEntry entry in that.Entries) {
					RepomdEntry thisEntry = this[entry.Type];
					if (!thisEntry.Equals (entry))
						return false;
				}
				return true;
			}

			public static Repomd FromXml (string filename)
			{
				Repomd repomd;
				using (FileStream s = new FileStream (filename, FileMode.Open)) {
				    XmlSerializer serializer = new XmlSerializer (typeof (Repomd));
				    repomd = (Repomd) serializer.Deserialize (s);
				}

				// Strips the trailing "repodata/repomd.xml", e.g. "/c/x/repodata/repomd.xml" gives
				// "/c/x/".
				repomd.Prefix = 
					filename.Substring(0, filename.Length - repomdFileName.Length);

				return repomd;
			}
		}

		public struct RepomdEntry
		{
			[XmlAttribute ("type")]
			public RepomdEntryType Type;
		
			[XmlElement ("location")]
			public Location Location;

			[XmlElement ("checksum")]
			public Checksum Checksum;
		
			[XmlElement ("open-checksum")]
			public Checksum OpenChecksum;
		
			[XmlElement ("timestamp")]
			public long timestamp;

			[XmlIgnore]
			public DateTime Timestamp {
				get {
					return NativeConvert.ToDateTime (timestamp);
				}
			}
		
			[XmlIgnore]
			public static RepomdEntry Empty = new RepomdEntry();
		}

		public struct Location
		{
			[XmlAttribute ("href")]
			public string Url;

			public override string ToString ()
			{
				return Url;
			}
		}

		[XmlRoot("patches", Namespace="http://novell.com/package/metadata/suse/patches")]
		public struct PatchCollection
		{
			[XmlElement("patch")]
			public Patch[] Patches;

			public static PatchCollection FromXml (string filename)
			{
				PatchCollection result;
				using (FileStream s = new FileStream (filename, FileMode.Open)) {
				    XmlSerializer serializer = new XmlSerializer (typeof (PatchCollection));
				    result = (PatchCollection) serializer.Deserialize (s);
				}
				return result;
			}
		}

		public struct Checksum {
			[XmlAttribute("type")]
			public string Type;

			[XmlText]
			public string Value;
		}

		public struct Patch {
			[XmlAttribute ("id")]
			public string Id;

			[XmlElement ("checksum")]
			public Checksum Checksum;

			[XmlElement ("location")]
			public Location Location;
		}

		/// <summary>
		/// The numeric values have no link to the XML order; parsing goes by the XmlEnum names.
		/// </summary>
		public enum RepomdEntryType {
			[XmlEnum (Name="group")]
			Group = 3,
			
			[XmlEnum (Name="other")]
			Other = 1,
			
			[XmlEnum (Name="product")]
			Product = 4,
			
			[XmlEnum (Name="filelists")]
			FileLists = 2,
			
			[XmlEnum (Name="primary")]
			Primary = 0,
			
			[XmlEnum (Name="patches")]
			Patches = 6,
			
			[XmlEnum (Name="pattern")]
			Pattern = 5,
        }

		private static string repomdFileName = "repodata/repomd.xml";
		private Repomd currentRepomd = Repomd.Empty;
		/// <summary>
		/// Set when going to sleep so that Dispose keeps the catalog for the resume.
		/// </summary>
		private bool ignoreDispose = false;	// hack to prevent cleaning on Shutdown resume
		
		public WebCache Cache {
			get { return cache; }
		}
	
		/////
		// Service 
		/////
	
		// true if we can find a repomd.xml file in the uri
		public override bool CanMount (string uri)
		{
			return WebCache.Exists (WebCache.GetMergedUri (uri, repomdFileName));
		}

		public override Progress Mount (ServiceType service_type, string uri, IDictionary properties)
		{
			Uri u;
			string scheme;
		
			try {
				u = new Uri (uri);
				scheme = u.Scheme;
				if (scheme != System.Uri.UriSchemeHttp && scheme != System.Uri.UriSchemeHttps && scheme != System.Uri.UriSchemeFtp)
						throw new ZenException ("Invalid uri scheme '{0}'", scheme);

			} catch (UriFormatException) {
				throw new ZenException ("Invalid uri '{0}'", uri);
			}
			
			ICollection keys = properties.Keys;
			// Exactly one property is required, and its value, whatever the key, becomes the
			// display name.
			if (keys.Count != 1)
				throw new ZenException ("Please provide a name for the service");

			string name = "";
			foreach (object key in keys) {
				name = properties [key] as string;
				break;
			}

			// create a new catalog to hold these packages
			this.id = uri;
			this.type = service_type;
			this.uri = uri;
			this.name = name;
			this.properties = properties;
			NewCatalog ();

			// listen for the shutting down signal
			ShutdownManager.ShuttingDown += new ShutdownHandler (OnShutdown);

			// On resume, packages come back from the database without downloading; if that fails,
			// a normal refresh runs.
			if (Daemon.IsSleepResume) {
				try {
					RestoreFromSleep ();
					Progress restore_finished = new Progress ("Restoring Service");
					restore_finished.Finish ();
					return restore_finished;
				} catch (Exception) {
					// well we couldn't restore from sleep, so just continue
					// trying to do a regular mount
				}
			}

			return Refresh (true);
		}

		// keep the catalog around when going to sleep, so that it can be
		// restored on resume instead of being cleaned up on dispose
		private void OnShutdown (ShutdownType stype)
		{
			if (stype == ShutdownType.Sleep && catalog != null)
				ignoreDispose = true;
		}

		private void RestoreFromSleep ()
		{
			ArrayList pkgs = SqlPackage.GetPackagesByCatalog (typeof (YumPackage), catalog);

			foreach (Package pkg in pkgs)
				pkg.Catalog = catalog;

			catalog.AddPackages (pkgs);
			BundleManager.Add (catalog);
		}

		public override Progress Refresh ()
		{
			return Refresh (false);
		}
		
		//
		// Finalizer
		//

		~YumService()
		{
			Dispose(false);
		}

		//
		// IDisposeable
		//
		protected override void Dispose (bool disposing)
		{
			if (!disposed && !ignoreDispose) {
				if (disposing) {
					Remove ();
					RedCarpetBackend.UpdatePatchStatus();
				} 
				
				disposed = true;
			}
		}

		//
		// Private Methods
		//

		// remove the catalog from the bundlemanager
		private void Remove ()
		{
			currentRepomd = Repomd.Empty;

			if (catalog != null && BundleManager.LookupCatalogById (catalog.Id) != null) {
				BundleManager.Remove (catalog);
			}
		}

		//
		// download the repomd file and populate the package manager.
		//
		private Progress Refresh (bool mounting)
		{
			// Concurrent callers share the refresh already in progress rather than starting a
			// second one.
			lock (this) {
				// we're already refreshing
				if (refreshProgress != null)
					return refreshProgress;

				string progressStr;
				if (mounting)
					progressStr = "Adding YUM service " + Uri;
				else
					progressStr = "Refreshing " + Uri;

				refreshProgress = new MultiProgress (progressStr);
				refreshProgress.Add ("repomd", new DownloadProgress (WebCache.GetMergedUri(Uri, repomdFileName)));
				refreshProgress.Add ("repofiles", new MultiProgress ("Downloading repository files"));
				refreshProgress.Add ("patches", new MultiProgress ("Downloading patches"));

				refreshProgress.Start ();

				ZenThreadPool.SharedPool.RunThread (new ThreadStart (DoRefresh));
				return refreshProgress;
			}
		}

		// Thread spawned by Refresh
		private void DoRefresh ()
		{
			try {
				Repomd md = ParseRepomd ();
				// Unchanged metadata keeps the existing catalog untouched.
				if (md.Equals (currentRepomd)) {
					refreshProgress.Finish ();
					return;
				}
				// The old catalog is dropped before downloading, so the service has no packages
				// until parsing ends; on failure it stays empty and currentRepomd stays reset.
				Remove ();
				DownloadRepoFiles (md);
				ParseMetadata (md);
				currentRepomd = md;
				refreshProgress.Finish ();
			} catch (Exception e) {
				refreshProgress.Fail (e.Message);
			} finally {
				lock (this) {
					// Cleared in finally so a failed refresh doesn't block later ones.
					refreshProgress = null;
				}
			}
		}

		private void NewCatalog ()
		{
			this.catalog = new ResolvableCatalog ();
			this.catalog.Id = uri;
			this.catalog.Name = uri;
			this.catalog.DisplayName = name;
			this.catalog.Service = this;
		}

		// parse the metadata to extract packages & patches out of it, into a new catalog:
		// BundleManager.Remove disposes the one it held
		private void ParseMetadata (Repomd md)
		{
			NewCatalog ();
			Backend.Current.ParseMetadata ("yum", typeof (YumPackage), uri, md.Prefix, catalog);
			// add the packages & patches to the catalog manager
			BundleManager.Add (catalog);
			RedCarpetBackend.UpdatePatchStatus();		// find out new status of patches
		}

		// download all repo and patch files, they'll be parsed later
		private void DownloadRepoFiles (Repomd md)
		{
			MultiProgress repoFilesProgress = 
				refreshProgress["repofiles"] as MultiProgress;
			MultiProgress patchesProgress =
				refreshProgress["patches"] as MultiProgress;

			// download the patches.xml file
			RepomdEntry patchEntry = md [RepomdEntryType.Patches];
			if (!patchEntry.Equals (RepomdEntry.Empty)) {
				string patchesXml = 
					cache.Download (WebCache.GetMergedUri (Uri, patchEntry.Location.Url));

				// parse it and create a list of patch files to add to the patches progress
				PatchCollection patchCollection = PatchCollection.FromXml (patchesXml);
				foreach (Patch p in patchCollection.Patches) {
					DownloadProgress patchProgress = 
						new DownloadProgress (WebCache.GetMergedUri (Uri, p.Location.Url));
					patchesProgress.Add (patchProgress);
				}
			}

			// add all the repomd files to the repofiles progress
			foreach (RepomdEntry e in md.Entries) {
				if (e.Type == RepomdEntryType.Patches || 
				    e.Type == RepomdEntryType.Other) // no need for other yet
					continue;

				DownloadProgress dp = new DownloadProgress (WebCache.GetMergedUri (Uri, e.Location.Url));
				repoFilesProgress.Add (dp);
			}

			// sequentially download the files
			foreach (DownloadProgress dp in repoFilesProgress.Children) 
				cache.Download (dp);

			// actually download the patches here - sequentially

			// disable forced cache reloads because this should already
			// be in cache
			bool saveCachePref = WebCache.ForceCache;
			// Patch files named in patches.xml are expected in the cache already; this global flag
			// is restored in finally, so an exception does not leave it set.
			WebCache.ForceCache = true;

			try {
				foreach (DownloadProgress dp in patchesProgress.Children)
					cache.Download (dp);
			} finally {
				// restore the value of the cache pref to its original state
				WebCache.ForceCache = saveCachePref;
			}
		}

		// download and parse the repomd file
		private Repomd ParseRepomd ()
		{
			string repomdFile = cache.Download (refreshProgress["repomd"] as DownloadProgress);
			return Repomd.FromXml (repomdFile);
		}
	}
}
