/*
 * Forwards module listing and loading from remote clients to the static ModuleLoader.
 */
using System;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
        /// <summary>
        /// SingleCall mode creates a new instance for every remote call; the class keeps no state
        /// of its own.
        /// </summary>
        [RemoteServer(Location="IModuleLoader", Mode=System.Runtime.Remoting.WellKnownObjectMode.SingleCall)]
	public class RemoteModuleLoader : MarshalByRefObject, Public.IModuleLoader {

                public RemoteModuleLoader ()
                {
                }
	        public Public.ModuleInfo[] Modules {
			get {
				return ModuleLoader.Modules;
			}
		}

		public void Load ()
                {
			ModuleLoader.Load ();
		}

		public void Load (string path)
                {
			ModuleLoader.Load (path);
		}
	}
}
