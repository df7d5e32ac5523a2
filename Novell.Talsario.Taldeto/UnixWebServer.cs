/*
 * Serves HTTP over a Unix domain socket at a given path. Run binds and starts the listener,
 * subscribes to ShutdownManager and starts a foreground thread that accepts clients and passes
 * each one to the shared thread pool. Each connection gets an HttpHandler, or the restricted one,
 * loaded with the registered path handlers and the default handler. Any shutdown other than sleep
 * calls Stop, which ends the loop, stops the listener and unsubscribes.
 */
using System;
using System.IO;
using System.Threading;
using log4net;

using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto {
	class UnixWebServer : WebServer {
		static readonly ILog log = LogManager.GetLogger (typeof (UnixWebServer));

		string path;
		bool use_crippled_handler;
		UnixListener listener;

		public UnixWebServer (string path) : this (path, false)
		{
		}

		public UnixWebServer (string path, bool use_crippled_handler)
		{
			this.path = path;
			this.use_crippled_handler = use_crippled_handler;
			// The socket's parent directory is created before Run binds; CreateDirectory does
			// nothing if it already exists.
			Directory.CreateDirectory (Path.GetDirectoryName (path));
		}

		public override void Run ()
		{
			listener = new UnixListener (path);
			// The socket is made writable by everyone so any local user can connect.
			Syscall.chmod (path, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IROTH | FilePermissions.S_IWOTH);
			listener.Start ();

			running = true;

			ShutdownManager.ShuttingDown += new ShutdownHandler (OnShutdown);
			Thread t = new Thread (new ThreadStart (StartListenerThread));
			t.Start ();
		}

		void OnShutdown (ShutdownType type)
		{
			if (type != ShutdownType.Sleep)
				Stop ();
		}
		
		/// <summary>
		/// Stop must follow Run, which is where listener is set.
		/// </summary>
		public override void Stop ()
		{
			running = false;

			listener.Stop ();

			// A new delegate for the same method and instance compares equal, so this removes the
			// handler that Run added.
			ShutdownManager.ShuttingDown -= new ShutdownHandler (OnShutdown);
			log.Info ("Unix server stopped");
		}		

		void StartListenerThread ()
		{
			log.Info ("Unix server listening for connections.");

			while (running)
			{
				// Polling every 100 ms lets the loop notice running turning false; a socket error
				// from accept ends the loop.
				if (listener.Pending ())
				{					
					UnixClient client;
					
					try {
						client = listener.AcceptUnixClient ();
					} catch (System.Net.Sockets.SocketException) {
						break;
					}
					
					// Each client runs on a pool thread, so a slow request does not hold up
					// accepting.
					ZenThreadPool.SharedPool.RunThread (new WaitCallback (HandleConnection), client);
				} else
					Thread.Sleep (100);
			}
		}

		void HandleConnection (object data)
		{
			try {
				UnixClient client = (UnixClient)data;
				
				System.Net.Sockets.NetworkStream stream = client.GetStream ();
				HttpHandler handler;

				// The restricted handler is given the uid of the connecting client.
				if (use_crippled_handler)
					handler = new CrippledHttpHandler (stream, Public.UnixChannel.GetPeerUid (client));
				else
					handler = new HttpHandler (stream);

				// Routes are copied onto each new handler, so a connection sees the handler table
				// as it stands when it arrives.
				if (handlers != null)
					foreach (string path in handlers.Keys)
						handler.AddHandler (path, (HttpHandlerDelegate)handlers[path]);

				handler.DefaultHandler = default_handler;
				handler.Process ();
			} catch (System.Exception e) {
				log.Info ("Unix server failed to handle request: " + e);
			}
		}
	}
}
