using System;
using System.IO;
using System.Xml.XPath;

using ICSharpCode.SharpZipLib.GZip;

using log4net;

using Mono.Unix;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{	
	//
	// A class to represent an RPM package
	//    
	public class YumPackage : SqlPackage
	{
		// constructors
		public YumPackage ()
		{
		}

		// start downloading the package file from the service's
		// cache and record the local file name when it finishes
		public override Progress Fetch ()
		{
			// Assumes the catalog belongs to a YumService; any other service type makes this fail.
			YumService service = catalog.Service as YumService;			
			Progress progress = 
				service.Cache.DownloadAsync (WebCache.GetMergedUri (service.Uri, remoteFileName));

			progress.Stopped += new ProgressUpdate (OnDownloadFinish);

			return progress;
		}

		private void OnDownloadFinish (Progress progress) {
			if (progress.Status == ProgressStatus.Succeeded) {
				filename = (progress as DownloadProgress).Path;
				EmitFileNameChanged ();
				Console.WriteLine ("Set filename to: " + filename);
			}
		}
	}
}
