/*
 * A sample capability that downloads its first mount URI through a WebCache and, on refresh,
 * downloads it again and prints the outcome to the console. Mount must run before Refresh, which
 * reuses the URI Mount stores; an empty uris array throws IndexOutOfRangeException.
 */
using System;
using System.IO;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	[Serializable]
	public class TestCapability : ICapability
	{
		private string uri;
		private WebCache cache;

		public TestCapability()
		{
			cache = new WebCache();
		}

		public string Name {
			get { return "Test"; }
		}

		public Progress Mount(ZenService service, string name, string[] uris)
		{
			Console.WriteLine("TestCapability: Mounting...");
			uri = uris[0];
			return cache.DownloadAsync(uris[0]);
		}

		public Progress Refresh()
		{
			Console.WriteLine("TestCapability: Refreshing...");
			Progress p = cache.DownloadAsync(uri);
			p.Stopped += OnRefreshFinish;
			return p;
		}

		private void OnRefreshFinish(Progress p)
		{
			if (p.Status != ProgressStatus.Succeeded)
				Console.WriteLine(p.Status + ": " + p.Message);
			else
				Console.WriteLine(p.Status + ": " + (p as DownloadProgress).Path);
		}

		public void Dispose()
		{
			Console.WriteLine("TestCapability: Disposing...");
		}
	}
}
