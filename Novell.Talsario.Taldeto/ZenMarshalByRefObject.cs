/*
 * Base for remoting objects that sponsor their own lease: the first lease lasts one minute past
 * LifetimeManager.Lifespan, and each renewal grants that length again while LifetimeManager
 * reports the object alive, or zero so the lease expires.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Cryptography;

namespace Novell.Talsario.Taldeto
{
	public abstract class ZenMarshalByRefObject : MarshalByRefObject, ISponsor
	{
		public override Object InitializeLifetimeService()
		{
			ILease lease = (ILease)base.InitializeLifetimeService();
			lease.InitialLeaseTime = LifetimeManager.Lifespan + TimeSpan.FromMinutes (1);
			lease.Register (this);

			return lease;
		}

		public TimeSpan Renewal(ILease lease)
		{
			if (LifetimeManager.IsAlive (this))
				return lease.InitialLeaseTime;
			else
				return TimeSpan.FromSeconds (0);
		}
	}
}
