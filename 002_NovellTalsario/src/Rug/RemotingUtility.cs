using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Threading;

using Mono.Remoting.Channels.Unix;
using Mono.Unix;

namespace Novell.Talsario.Rug {
	/// <summary>
	/// Reaches the daemon's remote objects over its unix socket, waking the daemon first when it
	/// sleeps.
	/// </summary>
	public static class RemotingUtility {
		const string SocketPath = "/var/run/taldeto/taldeto-remoting.socket";
		const string SleepingFile = "/var/run/taldeto/taldeto.sleeping";

		static object sync = new object ();
		static bool registered = false;
		static ClientSponsor sponsor;

		public static bool IsDaemonSleeping {
			get { return File.Exists (SleepingFile); }
		}

		static void RegisterChannel ()
		{
			lock (sync) {
				if (registered)
					return;

				// Full, so that objects the daemon passes back in calls are accepted.
				BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider ();
				server.TypeFilterLevel = TypeFilterLevel.Full;

				ChannelServices.RegisterChannel (new UnixChannel (new Hashtable (),
										  new BinaryClientFormatterSinkProvider (),
										  server), false);
				registered = true;
			}
		}

		/// <summary>
		/// The proxy connects lazily, so a daemon that is down fails on the first call.
		/// </summary>
		public static object Activate (string location, Type type)
		{
			RegisterChannel ();

			if (IsDaemonSleeping)
				WakeDaemon ();

			return Activator.GetObject (type, "unix://" + SocketPath + "?/" + location);
		}

		/// <summary>
		/// While the daemon sleeps a launcher listens on its socket and starts it again on any
		/// connection, then removes the sleeping file. Waits up to a minute for the daemon.
		/// </summary>
		static void WakeDaemon ()
		{
			TryConnect ();

			DateTime end = DateTime.Now.AddSeconds (60);
			while (DateTime.Now < end) {
				if (! IsDaemonSleeping && TryConnect ())
					return;

				Thread.Sleep (250);
			}
		}

		static bool TryConnect ()
		{
			try {
				using (Socket s = new Socket (AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)) {
					s.Connect (new UnixEndPoint (SocketPath));
				}
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Keeps the remote object's lease renewed for as long as rug runs.
		/// </summary>
		public static void Sponsor (MarshalByRefObject o)
		{
			lock (sync) {
				if (sponsor == null)
					sponsor = new ClientSponsor ();

				sponsor.Register (o);
			}
		}
	}
}
