/*
 * Represents a bundle whose payload is a list of files fetched from a server and installed
 * locally. SetPayload parses the file entries and records the server base URI and OS target.
 * Prepare then downloads every entry into a WebCache, and a CheckHelper counts the finished
 * downloads and verifies all checksums once the last one arrives, which sets the shared prepared
 * flag. Install and Remove walk the entries in order and update the bundle status. Only the
 * entries and a storage version are serialized, so a deserialized bundle needs SetPayload again
 * before GetInstalledSize or Prepare.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Runtime.Serialization;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto
{
	[Serializable]
	public class FileBundle : Bundle, IZenBundle
	{
		/// <summary>
		/// Both constructors authenticate the cache with the device ID and secret from
		/// PreferenceManager; the cache is not serialized, so deserialization rebuilds it.
		/// </summary>
		WebCache cache;
		FileEntry[] entries;
		OSTarget target;
		string baseUri;
		/// <summary>
		/// Set only by SetPayload; GetInstalledSize and Prepare throw while it is false.
		/// </summary>
		bool havePayload;

		public FileBundle()
		{
			cache = new WebCache();
			cache.User = PreferenceManager.GetDeviceID();
			cache.Password = PreferenceManager.GetSecret();
			havePayload = false;
		}

		public FileBundle(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			int version = info.GetInt32("file-bundle-storage-version");

			// Only storage version 1 is known, and GetObjectData writes that same number, so the
			// two must change together.
			if (version == 1)
			{
				entries = (FileEntry[]) info.GetValue("entries", typeof(FileEntry[]));
				cache = new WebCache();
				cache.User = PreferenceManager.GetDeviceID();
				cache.Password = PreferenceManager.GetSecret();
			}
			else
			{
				throw new ZenException(GettextCatalog.GetString("Unknown bundle storage version '{0}'"), version);
			}
		}

		public ulong GetInstalledSize()
		{
			if (!havePayload)
				throw new ZenException("Bundle payload isn't set");

			ulong total = 0;
			foreach (FileEntry e in entries)
			{
				total += e.InstalledSize;
			}
			return total;
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("file-bundle-storage-version", 1);
			info.AddValue("entries", entries);
		}
			
		/// <summary>
		/// Reads from the reader's current position up to the payload end tag. Only file elements
		/// become entries, and a null result from FromXml is dropped: two file elements and one
		/// other element yield two entries.
		/// </summary>
		public virtual void SetPayload(XmlTextReader reader, string baseUri, OSTarget target)
		{
			this.baseUri = baseUri;
			this.target = target;

			ArrayList list = new ArrayList();
			// An empty payload element has no end tag to stop at, and no files.
			bool empty = reader.IsEmptyElement;
			while (!empty && reader.Read())
			{
				string name = reader.LocalName;
				
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (name == "file")
					{
						FileEntry entry = FileEntry.FromXml(reader);

						if (entry != null)
							list.Add(entry);
					}
				}
				else if (reader.NodeType == XmlNodeType.EndElement)
				{
					if (name == "payload")
						break;
				}
			}

			entries = (FileEntry[]) list.ToArray(typeof(FileEntry));
			havePayload = true;
		}

		/// <summary>
		/// Shared by all download progresses of one Prepare call; it counts successful downloads
		/// and runs the checksum pass.
		/// </summary>
		class CheckHelper
		{
			FileBundle bundle;
			MultiProgress multi;
			int downloaded;

			public CheckHelper(FileBundle bundle, MultiProgress multi)
			{
				this.bundle = bundle;
				this.multi = multi;
			}

			/// <summary>
			/// Subscribed to each download's Stopped event. A download that did not succeed returns
			/// without being counted, so the check starts only when every entry has downloaded.
			/// </summary>
			public void OnDownloadFinish(Progress progress)
			{
				if (progress.Status != ProgressStatus.Succeeded)
					return;

				DownloadProgress dp = (DownloadProgress) progress;
				FileEntry entry = (FileEntry) progress.GetData("entry");
				entry.PreparedPath = dp.Path;
				
				bool start = false;

				/* Don't check twice */
				lock (this)
				{
					// Completions can arrive on several threads; incrementing under the lock lets
					// exactly one handler see the count reach entries.Length.
					downloaded++;
					if (downloaded == bundle.entries.Length)
						start = true;
				}

				if (start) 
					Check(multi["check"]);
			}

			/// <summary>
			/// Verifies checksums in entry order and reports done/downloaded as a percent, so four
			/// entries give 25, 50, 75 and 100. The first mismatch fails the progress and leaves
			/// prepared false.
			/// </summary>
			private void Check(Progress progress)
			{				
				int done = 1;
				foreach (FileEntry e in bundle.entries)
				{
					if (! e.CheckChecksum())
					{
						progress.Fail(GettextCatalog.GetString("Checksums do not match"));
						return;
					}
					
					progress.Update((double) done++ / downloaded * 100);
				}

				progress.Finish();
				bundle.prepared = true;	
			}
		}

		public override Progress Prepare(BundleTransactionFlags flags)
		{
			if (!havePayload)
				throw new ZenException("Bundle payload isn't set");
			
			/* Prepare the bundle
			 *
			 * This means downloading all files in the bundle to the cache,
			 * then checking their checksums.
			 */

			MultiProgress multi = new MultiProgress(GettextCatalog.GetString("Preparing file bundle"));
			
			Progress progress = new Progress(GettextCatalog.GetString("Checking file bundle"));
			multi.Add("check", progress);
			CheckHelper helper = new CheckHelper(this, multi);

			foreach (FileEntry entry in entries)
			{
				string uri = string.Format("{0}/getBundleFile/{1}/{2}/{3}/{4}", baseUri, id, version, target.Name, entry.Source);
				Progress p = cache.DownloadAsync(uri);
				p.SetData("entry", entry);
				// The download is already running here; adding a Stopped handler to an already
				// stopped progress calls it at once, so quick completions are still counted.
				p.Stopped += helper.OnDownloadFinish;

				multi.Add(p);
			}

			multi.Start();
			return multi;
		}
		
		public override void Install(Progress progress, BundleTransactionFlags flags)
		{
			if (!prepared)
			{
				progress.Fail(GettextCatalog.GetString("Bundle has not been prepared"));
				return;
			}
			
			try
			{
				// The first exception from an entry ends the loop and becomes the failure message,
				// and the status change and OnTransacted are skipped.
				foreach (FileEntry entry in entries)
					entry.Install();
				
				status = BundleStatus.Installed;
				progress.Finish();
				OnTransacted();
			}
			catch (Exception e)
			{
				progress.Fail(e.Message);
			}
		}

		public override void Remove(Progress progress, BundleTransactionFlags flags)
		{
			try
			{
				foreach (FileEntry entry in entries)
					entry.Remove();
							
				status = BundleStatus.Unknown;
				// Clearing prepared forces a new Prepare before the next Install.
				prepared = false;
				progress.Finish();
				OnTransacted();
			}
			catch (Exception e)
			{
				progress.Fail(e.Message);
			}
		}

		public override string ToString()
		{
			return name;
		}
	}
}
