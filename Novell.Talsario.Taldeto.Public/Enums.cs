using System;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// State of a Progress.
	/// </summary>
	[Serializable]
	public enum ProgressStatus
	{
		NotStarted,
		Running,
		Succeeded,
		Failed,
		Aborted
	}

	[Serializable]
	public enum ServiceStatus
	{
		Unknown,
		Mounted,
		Failed
	}

	/// <summary>
	/// Unknown is a bundle that is not installed, Incomplete one that misses some of its
	/// packages.
	/// </summary>
	[Serializable]
	public enum BundleStatus
	{
		Unknown,
		Installed,
		Succeeded,
		Corrupt,
		Incomplete
	}

	[Flags]
	[Serializable]
	public enum BundleTransactionFlags
	{
		None = 0,
		DryRun = 1 << 0,
		Freshen = 1 << 1,
		Removals = 1 << 2,
		DownloadOnly = 1 << 3
	}
}
