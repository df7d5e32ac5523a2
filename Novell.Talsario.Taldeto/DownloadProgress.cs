using System;
using System.IO;
using System.Net;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// Progress for downloading an object from a web source to a local cache on disk.
	/// </summary>
	public class DownloadProgress : Progress
	{
		private string uri;
		private string path;

		private bool cached;
		private System.Net.WebHeaderCollection responseHeaders;

		public DownloadProgress(string uri) : base (uri)
		{
			this.uri = uri;
		}
		
		/// <value>The Uri you are downloading</value>
		public string Uri
		{
			get { return uri; }
		}

		public string Path 
		{
			get { return path; }
		}

		public bool IsCached {
			get { return cached; }
		}

		public WebHeaderCollection ResponseHeaders
		{
			get { return responseHeaders; }
		}

		/// <summary>
		/// Path and cached are assigned before Finish, so Stopped handlers already see them.
		/// </summary>
		public void Finish (string path, bool cached)
		{
			this.path = path;
			this.cached = cached;
			Finish ();
		}

		/// <summary>
		/// Stops the progress.
		/// </summary>
		/// <param name="path">Path of the file in the disk cache.</param>
		/// <param name="cached">Whether the cached copy was used.</param>
		/// <param name="responseHeaders">Headers of the response.</param>
		public void Finish (string path, bool cached, WebHeaderCollection responseHeaders)
		{
			this.responseHeaders = responseHeaders;
			Finish (path, cached);
		}
	}
}
