/*
 * Routes identity operations over an ordered list of identity backends behind one shared instance.
 * A username is served by the first backend whose Lookup returns non-null, and that backend then
 * handles Lookup, Update and Remove for it, while List gathers the identities of all backends.
 * Update and Remove raise Changed only when the backend reports success. The current principal is
 * read from and stored on the web request when there is one, otherwise on the calling thread, and
 * Lookup uses it to limit who may see which identity.
 */
using System;
using System.Collections;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Web;
using Mono.Unix.Native;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	public class IdentityManager : MarshalByRefObject, IIdentityManager {
		
		/// <summary>
		/// Static, so every instance shares it; the constructor replaces it with a fresh list
		/// holding only a PasswordBackend, which Update falls back to as index 0.
		/// </summary>
		static ArrayList identity_backends;
		static IdentityManager global;

		/// <summary>
		/// Cache from uid to user name, filled by LookupUserName and always used under its own
		/// lock.
		/// </summary>
		Hashtable uids = new Hashtable ();

		protected IdentityManager() {
			identity_backends = new ArrayList ();
			AddBackend (new PasswordBackend ());
		}

		public static IdentityManager Instance {
			get {
				if (global == null) {
					global = new IdentityManager ();
				}
				return global;
			}
		}

		public string [] Privileges {
			get {
				return PrivilegeManager.Instance.List ();
			}
		}

		public Principal CurrentPrincipal {
			get {
				HttpContext context = HttpContext.Current;
				// When the stored principal is not a Principal, the getter gives null, which
				// Lookup treats as having no caller.
				if (context != null) {
					return context.User as Principal;
				} else {
					return Thread.CurrentPrincipal as Principal;
				}
			}
			set {
				HttpContext context = HttpContext.Current;
				if (context != null) {
					context.User = value;
				} else {
					Thread.CurrentPrincipal = value;
				}
			}
		}

		public event EventHandler Changed;
		
		public void AddBackend (IIdentityBackend backend)
		{
			if (!identity_backends.Contains (backend))
				identity_backends.Add (backend);
		}

		public bool RemoveBackend (IIdentityBackend backend)
		{
			if (identity_backends.Contains (backend)) {
				identity_backends.Remove (backend);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Backends are probed in registration order and the first that knows the name wins, so a
		/// name known to two backends is served by the earlier one.
		/// </summary>
		IIdentityBackend LookupBackend (string username)
		{
			foreach (IIdentityBackend backend in identity_backends) {
				Identity id = backend.Lookup(username);
				if (id != null)
					return backend;
			}

			return null;
		}

		[Privilege ("view")]
		public Novell.Talsario.Taldeto.Public.IIdentity [] List ()
		{
			ArrayList list = new ArrayList ();
			
			foreach (IIdentityBackend backend in identity_backends) {
				Identity [] ids = backend.List ();
				if (ids != null)
					list.AddRange (ids);
			}
			
			return (Novell.Talsario.Taldeto.Public.IIdentity []) list.ToArray (typeof (Novell.Talsario.Taldeto.Public.IIdentity));
		}

		[Privilege ("view")]
		public Novell.Talsario.Taldeto.Public.IIdentity Lookup (string username)
		{
			// Allow access if the caller is root or requesting info about themselves
			IPrincipal principal = IdentityManager.Instance.CurrentPrincipal;
			if (principal == null) {
				return null;
			}
			// Non-root callers get null for any name but their own; root may look up anyone, and a
			// request for root itself returns the built-in superuser without asking the backends.
			if (principal.Identity.Name != "root" && principal.Identity.Name != username) {
				return null;
			}
			
			if (username == "root") {
				return Identity.SuperUser;
			}

			IIdentityBackend backend = LookupBackend (username);
			
			if (backend != null)
				return backend.Lookup (username);
			
			return null;
		}

		public string LookupUserName (int uid)
		{
			// Only hits are cached, so a uid that getpwuid can't resolve returns null and is
			// queried again on the next call; the lock also covers the syscall, so concurrent
			// callers wait on it.
			lock (uids) {
				if (uids.ContainsKey (uid)) {
					return (string) uids [uid];
				} else {
					Passwd pw = Syscall.getpwuid ((uint)uid);
					if (pw != null) {
						uids [uid] = pw.pw_name;
						return (string) uids [uid];
					} else {
						return null;
					}
				}
			}
		}
		
		public Identity Authorize (string username, string password)
		{
			// The backends are asked directly: Lookup answers only a caller with a principal, which
			// one logging in has not yet.
			IIdentityBackend backend = LookupBackend (username);
			Identity id = backend == null ? null : backend.Lookup (username);

			if (id != null && id.Password == password) {
				return id;
			}
			
			// When no backend identity matches, the device ID and secret from preferences are
			// accepted as superuser credentials.
			if (username == PreferenceManager.GetDeviceID () &&
			    password == PreferenceManager.GetSecret ()) {
				return Identity.SuperUser;
			}

			return null;
		}

		protected virtual void OnChanged (EventArgs e) {
			if (Changed != null)
				Changed (this, e);
		}

		public bool Update (Novell.Talsario.Taldeto.Public.IIdentity id)
		{
			IIdentityBackend backend = LookupBackend (id.Name);
			// An identity no backend knows yet is created in the first registered backend; with no
			// backends registered, the list indexer throws.
			if (backend == null) {
				// select local backend by default.
				backend = (IIdentityBackend) identity_backends [0];
			}
			bool update_successful = false;
			// A read-only backend leaves the result false, so Changed is not raised.
			if (backend.IsEditable) {
				update_successful = backend.Update ((Identity) id);
			}
			
			if (update_successful)
				OnChanged (EventArgs.Empty);
			
			return update_successful;
		}

		public bool Remove (Novell.Talsario.Taldeto.Public.IIdentity id)
		{
			IIdentityBackend backend = LookupBackend (id.Name);
			if (backend == null || !backend.IsEditable)
				return false;

			bool success = backend.Remove ((Identity) id);

			if (success)
				OnChanged (EventArgs.Empty);

			return success;
		}

		public void AddIdentity (string username, string password, string privs) {
			Identity id = new Identity ();
			id.Name = username;
			id.Password = password;
			id.Privs = privs;
			// The result of Update is discarded, so the caller gets no sign that an add failed.
			Update (id);
		}

		/// <summary>
		/// Returning null gives the remoted object an infinite remoting lease, so it is not
		/// disconnected for inactivity.
		/// </summary>
		public override object InitializeLifetimeService () {
			return null;
		}
	}
}
