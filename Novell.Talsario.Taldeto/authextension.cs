using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Reflection;
using System.Security.Principal;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// WS Authentication extension
	/// </summary>
	public class AuthExtension : SoapExtension
	{
		public AuthExtension()
		{
		}

		private static readonly log4net.ILog log = 
			log4net.LogManager.GetLogger(typeof(AuthExtension));

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			// The initializer is unused; Initialize ignores it.
			return 0;
		}

		public override object GetInitializer(Type webServiceType)
		{
			return 0;
		}

		public override void Initialize(object initializer)
		{
		}

		public override void ProcessMessage(SoapMessage message)
		{
			// Authorization runs only after deserialization of an incoming call; the BeforeSerialize
			// stage is the outgoing response and is just logged. The extension also sees the
			// daemon's own calls to other servers (client messages), which are not checked.
			if (message.Stage == SoapMessageStage.BeforeSerialize)
			{
				log.Info("SOAP call processed");
			}
			else if (message.Stage == SoapMessageStage.AfterDeserialize && message is SoapServerMessage)
			{
				log.Info(String.Format("SOAP method being called: {0}.{1}",
					message.MethodInfo.DeclaringType.FullName, 
					message.MethodInfo.Name));

				string reqRole;

				PrivilegeAttribute pa = (PrivilegeAttribute)
					message.MethodInfo.GetCustomAttribute(typeof(PrivilegeAttribute));

				// Methods without a PrivilegeAttribute fall back to "superuser", so only that role
				// may call unmarked operations.
				if (pa == null)
				{
					reqRole = "superuser";
				}
				else
				{
					reqRole = pa.RequiredRole;
				}

				log.Info("Required Privileges: " + reqRole);
				
				IPrincipal principal = IdentityManager.Instance.CurrentPrincipal;

				// A missing principal is rejected the same as one lacking the role, so
				// unauthenticated calls never reach the method.
				if (principal == null || principal.IsInRole(reqRole) == false)
				{
					throw new SoapException(GettextCatalog.GetString("Authorization failed"),
								SoapException.ClientFaultCode);
				}
			}
		}
	}
}
