using System;

namespace Novell.Talsario.Taldeto
{
	[AttributeUsage ( AttributeTargets.Method
		| AttributeTargets.Property )]
	public class PrivilegeAttribute : Attribute {
		/// <summary>
		/// Holds a role string, presumably checked through IPrincipal.IsInRole.
		/// </summary>
		public string RequiredRole;

		public PrivilegeAttribute (string role)
		{
			RequiredRole = role;
		}
	}
}
