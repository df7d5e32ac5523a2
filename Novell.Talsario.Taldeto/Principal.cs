/*
 * Wraps a required Identity as an IPrincipal, exposing it as the principal's identity and
 * answering every role check through that identity.
 */
using System;
using System.Security.Principal;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {

	[Serializable]
	public class Principal : IPrincipal {
		
		private Identity identity;

		public Principal (Identity identity)
		{
			// Rejecting null here means IsInRole can call the identity without a null check of its
			// own.
			if (identity == null)
				throw new ArgumentNullException ("identity");

			this.identity = identity;
		}

		public System.Security.Principal.IIdentity Identity {
			get { return identity; }
		}

		/// <summary>
		/// Role checks are delegated entirely to the identity's ApproveAction.
		/// </summary>
		public bool IsInRole (string role)
		{
			return identity.ApproveAction (role);
		}
	}
}
