using System;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// State of a Progress. The success and abort values are spelled several ways by the
	/// callers; each spelling is the same value.
	/// </summary>
	[Serializable]
	public enum ProgressStatus
	{
		NotStarted,
		Running,
		Succeeded,
		Failed,
		Aborted,
		Success = Succeeded,
		Successful = Succeeded,
		SUCCEEDED = Succeeded,
		Finished = Succeeded,
		Cancelled = Aborted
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
	/// packages; the upper-case names of the package bundles are the same values.
	/// </summary>
	[Serializable]
	public enum BundleStatus
	{
		Unknown,
		Installed,
		Succeeded,
		Corrupt,
		Incomplete,
		NOTINSTALLED = Unknown,
		INSTALLED = Installed,
		MISSING_PACKAGES = Incomplete
	}

	[Flags]
	[Serializable]
	public enum BundleTransactionFlags
	{
		None = 0,
		DryRun = 1 << 0,
		Freshen = 1 << 1,
		Removals = 1 << 2,
		DownloadOnly = 1 << 3,
		ALLOW_REMOVALS = Removals,
		DOWNLOAD_ONLY = DownloadOnly
	}
}
