using System;

namespace Novell.Talsario.Taldeto
{
	[AttributeUsage ( AttributeTargets.Method
		| AttributeTargets.Property )]
	public class PrivilegeAttribute : Attribute {
		/// <summary>
		/// The role a caller needs, checked through IPrincipal.IsInRole; without the attribute, superuser.
		/// </summary>
		public string RequiredRole;

		public PrivilegeAttribute (string role)
		{
			RequiredRole = role;
		}
	}
}
