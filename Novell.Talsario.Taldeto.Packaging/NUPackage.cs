/*
 * Fetches a package file asynchronously through its catalog's web cache, at remoteFileName
 * resolved against the catalog URL. When the download stops with success, its local path becomes
 * the package filename and a change event fires.
 */
using System;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging {
	public class NUPackage : SqlPackage {

		public NUPackage ()
		{
		}

		public override Progress Fetch ()
		{
			ResolvableCatalog rc = catalog as ResolvableCatalog;
			Progress p = rc.Cache.DownloadAsync (
				WebCache.GetMergedUri (rc.Url, remoteFileName));
			p.Stopped += new ProgressUpdate (OnDownloadFinish);
			return p;
		}

		void OnDownloadFinish (Progress progress)
		{
			// Any other status leaves filename unchanged.
			if (progress.Status == ProgressStatus.Succeeded) {
				filename = (progress as DownloadProgress).Path;
				EmitFileNameChanged ();
			}
		}
	}
}
