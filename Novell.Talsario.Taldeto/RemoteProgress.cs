/*
 * Wraps a server-side Progress so remote clients can read its state. It also acts as the sponsor
 * of its own remoting lease, which keeps it alive while the work runs.
 */
using System;
using System.Runtime.Remoting.Lifetime;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	public class RemoteProgress : MarshalByRefObject, Public.IProgress, ISponsor {
	    /// <summary>
	    /// Every view property reads from this object on each call, so clients always see current
	    /// values.
	    /// </summary>
	    private Progress progress;
		public RemoteProgress (Progress progress)
                {
			this.progress = progress;
		}

		public string Name {
			[Privilege("view")]
			get {return progress.Name;}
		}
		
		public double Percent {
			[Privilege("view")]
			get {return progress.Percent;}
		}
		
		public string Message {
			[Privilege("view")]
			get {return progress.Message;}
		}
		
		public Exception Exception {
			[Privilege("view")]
			get {return progress.Exception;}
		}

		public Public.ProgressStatus Status {
			[Privilege("view")]
			get {return progress.Status;}
		}
		
		public DateTime StartTime {
			[Privilege("view")]
			get {return progress.StartTime;}
		}
		
		public DateTime ExpectedTime {
			[Privilege("view")]
			get {return progress.ExpectedTime;}
		}
		
		public TimeSpan RemainingTime {
			[Privilege("view")]
			get {return progress.RemainingTime;}
		}

		public bool IsStopped {
			[Privilege("view")]
			get {return progress.IsStopped;}
		}
		
		public int ByteCount {
			[Privilege("view")]
			get {return progress.ByteCount;}
		}

		public int BytesPerSecond {
			[Privilege("view")]
			get {return progress.BytesPerSecond;}
		}
		
		public Progress Progress {
			get {return progress;}
		}
		
		public override object InitializeLifetimeService ()
                {
			ILease lease = (ILease) base.InitializeLifetimeService ();
			// Registering itself as a sponsor makes the lease call Renewal before it expires.
			lease.Register (this);
			return lease;
		}
		
		public TimeSpan Renewal (ILease lease)
                {
			// Once the work has stopped, a zero renewal lets the lease expire so the object can be
			// released. While it runs, each renewal grants the full initial lease time again.
			if (IsStopped) {
				return TimeSpan.FromSeconds (0);
			}

			return lease.InitialLeaseTime;
		}
	}
}
