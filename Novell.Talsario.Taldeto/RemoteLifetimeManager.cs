/*
 * Lets remote clients read the server's lifespan setting and renew objects they hold, forwarding
 * both requests to LifetimeManager.
 */
using System;
using System.Collections;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	[RemoteServer(Location="ILifetimeManager", Mode=System.Runtime.Remoting.WellKnownObjectMode.Singleton)]
	public class RemoteLifetimeManager : MarshalByRefObject, Public.ILifetimeManager {

                public RemoteLifetimeManager ()
                {
                }
               
	
		[Privilege("view")]
		public TimeSpan GetLifespan ()
                {
			return LifetimeManager.Lifespan;
		}

		[Privilege("view")]
		public void Renew (MarshalByRefObject [] objects)
                {
			ArrayList zmros = new ArrayList ();

			foreach (MarshalByRefObject m in objects) {
				// Objects of any other type are skipped silently. If none match, an empty array is
				// still passed on.
				if (m is ZenMarshalByRefObject) {
					zmros.Add (m);
				}
			}
			
			LifetimeManager.Renew ((ZenMarshalByRefObject []) zmros.ToArray (typeof (ZenMarshalByRefObject)));
		}

	}
}
