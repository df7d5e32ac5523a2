using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;

using log4net;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// Puts the caller's principal on the thread of a remoting call and refuses the call when the
	/// caller lacks the [Privilege] of the member called (superuser when it has none). The
	/// caller is the peer of the Unix socket: root is the superuser, another user gets the
	/// privileges stored for that name, or "view".
	/// </summary>
	public class AuthServerSinkProvider : IServerChannelSinkProvider {
		IServerChannelSinkProvider next;

		public IServerChannelSinkProvider Next {
			get { return next; }
			set { next = value; }
		}

		public IServerChannelSink CreateSink (IChannelReceiver channel)
		{
			IServerChannelSink nextSink = next != null ? next.CreateSink (channel) : null;
			return new AuthServerSink (nextSink);
		}

		public void GetChannelData (IChannelDataStore channelData)
		{
		}
	}

	internal class AuthServerSink : BaseChannelSinkWithProperties, IServerChannelSink {
		static readonly ILog log = LogManager.GetLogger (typeof (AuthServerSink));

		IServerChannelSink next;

		public AuthServerSink (IServerChannelSink next)
		{
			this.next = next;
		}

		public IServerChannelSink NextChannelSink {
			get { return next; }
		}

		public ServerProcessing ProcessMessage (IServerChannelSinkStack sinkStack, IMessage requestMsg,
							ITransportHeaders requestHeaders, Stream requestStream,
							out IMessage responseMsg, out ITransportHeaders responseHeaders,
							out Stream responseStream)
		{
			IMethodCallMessage call = requestMsg as IMethodCallMessage;
			Identity identity = GetCaller (requestHeaders [UnixChannel.PeerUidHeader] as string);

			if (call != null && !IsAllowed (call, identity)) {
				log.Warn (String.Format ("User '{0}' may not call {1}.{2}", identity.Name,
							 call.MethodBase.DeclaringType, call.MethodName));
				responseMsg = new ReturnMessage (new ZenException (GettextCatalog.GetString ("Permission denied")), call);
				responseHeaders = null;
				responseStream = null;
				return ServerProcessing.Complete;
			}

			System.Security.Principal.IPrincipal old = Thread.CurrentPrincipal;
			Thread.CurrentPrincipal = new Principal (identity);
			try {
				return next.ProcessMessage (sinkStack, requestMsg, requestHeaders, requestStream,
							    out responseMsg, out responseHeaders, out responseStream);
			} finally {
				Thread.CurrentPrincipal = old;
			}
		}

		/// <summary>
		/// Without a peer (a channel that does not know it) the caller only gets "view".
		/// </summary>
		static Identity GetCaller (string uid)
		{
			if (uid == "0")
				return Identity.SuperUser;

			string name = uid == null ? null : IdentityManager.Instance.LookupUserName (Int32.Parse (uid));
			Identity id = name == null ? null : new PasswordBackend ().Lookup (name);
			if (id == null) {
				id = new Identity ();
				if (name != null)
					id.Name = name;
				id.Privs = PrivilegeManager.DefaultPrivilege;
			}
			return id;
		}

		/// <summary>
		/// Only the daemon's own members are checked; the remoting infrastructure's, such as the
		/// leases, are open to every caller.
		/// </summary>
		static bool IsAllowed (IMethodCallMessage call, Identity identity)
		{
			MethodBase method = call.MethodBase;
			if (method.DeclaringType.Namespace == null ||
			    !method.DeclaringType.Namespace.StartsWith ("Novell.Talsario"))
				return true;

			if (method.DeclaringType.IsInterface) {
				Type server = RemotingServices.GetServerTypeForUri (call.Uri);
				if (server != null && method.DeclaringType.IsAssignableFrom (server)) {
					InterfaceMapping map = server.GetInterfaceMap (method.DeclaringType);
					int i = Array.IndexOf (map.InterfaceMethods, method);
					if (i >= 0)
						method = map.TargetMethods [i];
				}
			}

			PrivilegeAttribute pa = (PrivilegeAttribute) Attribute.GetCustomAttribute (method, typeof (PrivilegeAttribute));
			string role = pa == null ? PrivilegeManager.DefaultRequiredPrivilege : pa.RequiredRole;
			return identity.ApproveAction (role);
		}

		public void AsyncProcessResponse (IServerResponseChannelSinkStack sinkStack, object state,
						  IMessage msg, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse (msg, headers, stream);
		}

		public Stream GetResponseStream (IServerResponseChannelSinkStack sinkStack, object state,
						 IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}
}
