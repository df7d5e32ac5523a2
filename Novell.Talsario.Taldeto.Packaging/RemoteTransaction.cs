/*
 * Wraps a daemon Transaction as an object that remote clients hold by reference. It turns the
 * transaction's resolvables into ResolvableInfo arrays and its progress objects into remote
 * wrappers. Every member is marked [Privilege("view")]. For calls made through ITransaction, the
 * auth sink reads that attribute from these implementing members, so a caller with only "view" may
 * read, start and abort the transaction and report media changes.
 */
using System;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging {
	/// <summary>
	/// A transaction as remote clients see it. Who may install or remove was checked when the
	/// transaction was made.
	/// </summary>
	public class RemoteTransaction : MarshalByRefObject, ITransaction {
		private Transaction transaction;

		public RemoteTransaction (Transaction transaction)
		{
			this.transaction = transaction;
		}

		public ResolvableInfo[] Installs {
			[Privilege("view")]
			get { return GetResolvableInfo (transaction.Installs); }
		}

		public ResolvableInfo[] Upgrades {
			[Privilege("view")]
			get { return GetResolvableInfo (transaction.Upgrades); }
		}

		public ResolvableInfo[] Removals {
			[Privilege("view")]
			get { return GetResolvableInfo (transaction.Removals); }
		}

		public TransactionFlags Flags {
			[Privilege("view")]
			get { return transaction.Flags; }
		}

		/// <summary>
		/// Each get builds a new wrapper around the same progress object.
		/// </summary>
		public IProgress DownloadProgress {
			[Privilege("view")]
			get { return new RemoteProgress (transaction.DownloadProgress); }
		}

		public ITransactionProgress TransactionProgress {
			[Privilege("view")]
			get { return new RemoteTransactionProgress (transaction.TransactionProgress); }
		}

		[Privilege("view")]
		public void Start ()
		{
			transaction.Start ();
		}

		[Privilege("view")]
		public void MediaChanged ()
		{
			transaction.MediaChanged ();
		}

		[Privilege("view")]
		public bool Abort ()
		{
			return transaction.Abort ();
		}

		/// <summary>
		/// A null list becomes an empty array, so clients never receive null; a transaction with no
		/// removals gives Removals of length zero.
		/// </summary>
		static ResolvableInfo[] GetResolvableInfo (IResolvable[] resolvables)
		{
			if (resolvables == null)
				return new ResolvableInfo [0];
			return RemotePackageManager.GetResolvableInfo (resolvables);
		}
	}

	/// <summary>
	/// Keeps the TransactionProgress typed so the media members can be read, while the base wraps
	/// the same object for the common progress members.
	/// </summary>
	public class RemoteTransactionProgress : RemoteProgress, ITransactionProgress {
		private TransactionProgress progress;

		public RemoteTransactionProgress (TransactionProgress progress) : base (progress)
		{
			this.progress = progress;
		}

		public bool MediaChangeRequired {
			[Privilege("view")]
			get { return progress.MediaChangeRequired; }
		}

		public string MediaLabel {
			[Privilege("view")]
			get { return progress.MediaLabel; }
		}

		public string MediaMessage {
			[Privilege("view")]
			get { return progress.MediaMessage; }
		}
	}
}
