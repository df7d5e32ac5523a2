/*
 * Adds a backend that knows a single user, with a plain password and the "view" privilege, to the
 * shared IdentityManager. It checks that Authorize accepts that name and password, and removes the
 * backend in finally so other tests don't see it.
 */
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class IdentityManagerTests
	{
		class OneUser : IIdentityBackend
		{
			public Identity Lookup (string username)
			{
				if (username != "h-login")
					return null;
				Identity id = new Identity ();
				id.Name = username;
				id.Password = "abc123";
				id.Privs = "view";
				return id;
			}
			public Identity [] List () { return new Identity [0]; }
			public bool IsEditable { get { return false; } }
			public bool Update (Identity id) { return false; }
			public bool Remove (Identity id) { return false; }
		}

		[Fact]
		public void AUserLogsInWithoutAPrincipal ()
		{
			OneUser backend = new OneUser ();
			IdentityManager.Instance.AddBackend (backend);
			try {
				Assert.Equal ("h-login", IdentityManager.Instance.Authorize ("h-login", "abc123").Name);
			} finally {
				IdentityManager.Instance.RemoveBackend (backend);
			}
		}
	}
}
