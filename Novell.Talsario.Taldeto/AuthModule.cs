/*
 * Authenticates HTTP requests by extending a digest-authentication module. GET requests for
 * "?wsdl" pass unchecked. Requests with an X-Local header get a principal from that username: root
 * is the superuser, other names are looked up in the password file, and unknown names get a
 * view-only identity. All other requests go through digest authentication, whose only accepted
 * username is the device ID, checked against the stored secret; success installs the superuser
 * principal and resets the sleep schedule.
 */
using System;
using System.Threading;

using Mono.Http.Modules;

using log4net;

using Novell.Talsario.Taldeto.Scheduling;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	class AuthModule : DigestAuthenticationModule
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AuthModule));

		public AuthModule() : base()
		{
		}

		public override void OnAuthenticateRequest (object source, EventArgs eventArgs)
		{
			System.Web.HttpApplication app = (System.Web.HttpApplication) source;

			// The query is lowercased first, so "?WSDL" also matches, but it must equal "?wsdl"
			// exactly.
			if (app.Request.HttpMethod == "GET" && app.Request.Url.Query.ToLower() == "?wsdl") {
				return;
			}

			if (app.Request.Headers ["X-Local"] != null) {
				string username = app.Request.Headers ["X-Local"];

				// IdentityManager.Lookup answers only callers with a principal, which this request
				// has not yet; like Lookup, root is the superuser and others come from the password file.
				Identity identity = username == "root" ? Identity.SuperUser : new PasswordBackend ().Lookup (username);
				// An unknown local name still gets a principal, with an empty password and only
				// "view" privileges.
				if (identity == null) {
					identity = new Identity ();
					identity.Name = username;
					identity.Password = "";
					identity.Privs = "view";
				}
				app.Context.User = new Principal (identity);
				// Both the context user and the thread principal are set, so code that reads
				// either one sees the same identity.
				System.Threading.Thread.CurrentPrincipal = app.Context.User;

				return;
			}

			base.OnAuthenticateRequest(source, eventArgs);
		}

		public override void OnEndRequest(object source, EventArgs args)
		{
			base.OnEndRequest(source, args);
			
			System.Web.HttpApplication app = (System.Web.HttpApplication) source;
			if (app.Response.StatusCode != 401 || !AuthenticationRequired) {
				return;
			}

			app.Response.AppendHeader ("Connection", "Close");	
		}

		protected override bool AcceptCredentials(System.Web.HttpApplication app,
				string authentication)
		{
			if (base.AcceptCredentials(app, authentication)) {
				log.Info ("Successful authentication for: " + app.Request.Url);
				app.Context.User = new Principal(Identity.SuperUser);
				System.Threading.Thread.CurrentPrincipal = app.Context.User;
				ScheduleManager.Instance.SleepSchedule.Reset ();
				return true;
			} else {
				log.Info ("Failed authentication for: " + app.Request.Url);
				return false;
			}
		}

		protected override bool GetUserByName(System.Web.HttpApplication app,
				string username, out string password, out string[] roles)
		{
			// The secret returned below is the password the base class checks the digest against.
			if (username != PreferenceManager.GetDeviceID()) {
				log.Info ("Failed (username) authentication for: " + app.Request.Url);
				password = null;
				roles = null;
				return false;
			}
			log.Info ("Got a correct username");
			password = PreferenceManager.GetSecret();
			roles = null;
			return true;
		}
	}
}
