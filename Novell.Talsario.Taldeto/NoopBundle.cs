using System;
using System.Runtime.Serialization;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {

	/// <summary>
	/// Bundle type "noop": installing and removing change nothing on the system, only the
	/// bundle's status, so only its scripts do any work.
	/// </summary>
	[Serializable]
	public class NoopBundle : Bundle {

		public NoopBundle ()
		{
		}

		public NoopBundle (SerializationInfo info, StreamingContext context) : base (info, context)
		{
		}

		/// <summary>
		/// Nothing to fetch: returns a progress that has already succeeded.
		/// </summary>
		public override Progress Prepare (BundleTransactionFlags flags)
		{
			Progress progress = new Progress (String.Format (GettextCatalog.GetString ("Preparing '{0}'"), name));
			prepared = true;
			progress.Finish ();
			return progress;
		}

		public override void Install (Progress progress, BundleTransactionFlags flags)
		{
			status = BundleStatus.Installed;
			progress.Finish ();
			OnTransacted ();
		}

		public override void Remove (Progress progress, BundleTransactionFlags flags)
		{
			status = BundleStatus.Unknown;
			// As for other bundles, a new Prepare is needed before installing again.
			prepared = false;
			progress.Finish ();
			OnTransacted ();
		}
	}
}
