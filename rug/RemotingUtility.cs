using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Threading;

using Mono.Unix;

using Novell.Talsario.Taldeto.Public;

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
		static ArrayList leases = new ArrayList ();
		static Timer renewer;

		static readonly TimeSpan RenewInterval = TimeSpan.FromSeconds (30);
		static readonly TimeSpan LeaseTime = TimeSpan.FromMinutes (2);

		public static bool IsDaemonSleeping {
			get { return File.Exists (SleepingFile); }
		}

		static void RegisterChannel ()
		{
			lock (sync) {
				if (registered)
					return;

				// The daemon's own channel type, so both ends speak the same protocol. Without
				// a "path" it does not listen; the server provider (Full, so that callers may
				// pass remote objects) serves only a listening channel.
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
		/// Keeps the remote object's lease alive while rug runs. Rug does not listen for calls, so
		/// the daemon cannot reach a sponsor in rug; rug renews the lease itself instead.
		/// </summary>
		public static void Sponsor (MarshalByRefObject o)
		{
			ILease lease = (ILease) RemotingServices.GetLifetimeService (o);
			if (lease == null)
				return;

			lock (leases) {
				leases.Add (lease);

				if (renewer == null)
					renewer = new Timer (new TimerCallback (RenewLeases), null,
							     TimeSpan.Zero, RenewInterval);
			}
		}

		static void RenewLeases (object state)
		{
			lock (leases) {
				foreach (ILease lease in leases) {
					try {
						lease.Renew (LeaseTime);
					} catch (Exception) {
						// A daemon that is gone is reported by the command's own calls.
					}
				}
			}
		}
	}
}
