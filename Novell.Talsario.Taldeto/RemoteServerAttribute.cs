/*
 * Marks a type for Daemon.RegisterRemotables to register as a well-known remoting service at
 * Location and in Mode, which defaults to SingleCall.
 */
using System;
using System.Runtime.Remoting;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	public class RemoteServerAttribute : Attribute
	{
		private string location = null;
		private WellKnownObjectMode mode = WellKnownObjectMode.SingleCall;
		
		public RemoteServerAttribute ()
		{
		}

		public string Location {
			get { return location; }
			set { location = value; }
		}

		public WellKnownObjectMode Mode {
			get { return mode; }
			set { mode = value; }
		}
	}
}
