/*
 * Serves HTTP on the listening socket at descriptor 4 while the remote-enabled preference is on.
 * Run starts a background thread that accepts connections and passes each one to the shared thread
 * pool. There HandleConnection builds an HttpHandler from the registered path handlers and the
 * default handler. Stop clears the running flag and closes descriptor 4. Any shutdown type except
 * Sleep calls Stop through ShuttingDown.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;
using log4net;

using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto {
	class TcpWebServer : WebServer {
		private static readonly ILog log = LogManager.GetLogger (typeof (TcpWebServer));
		
		public TcpWebServer ()
		{
		}

		public IPAddress BoundAddress {
			get {
				string bindIP = PreferenceManager.GetString ("bind-ip");

				// An empty bind-ip means all IPv4 interfaces; a malformed value makes Parse throw
				// FormatException.
				if (bindIP.Equals (""))
					return IPAddress.Parse ("0.0.0.0");
				else
					return IPAddress.Parse (bindIP);
			}
		}

		public override void Run ()
		{
			if (PreferenceManager.GetBoolean ("remote-enabled")) {
				// Start HTTP server
				running = true;
				ShutdownManager.ShuttingDown += new ShutdownHandler (OnShutdown);
				Thread listener_thread = new Thread (new ThreadStart (StartListenerThread));
				listener_thread.IsBackground = true;
				listener_thread.Start ();
			} else if (IsRunning) {
				// Stop HTTP server
				Stop ();
			}
		}

		void OnShutdown (ShutdownType type)
		{
			if (type != ShutdownType.Sleep)
				Stop ();
		}
		
		public override void Stop ()
		{
			if (running)
			{
				running = false;

				// Once descriptor 4 is closed, a later accept fails with EBADF, which ends the
				// listener loop.
				Syscall.close (4);
				
				// A new delegate over the same method and instance is equal to the subscribed one,
				// so the removal finds it.
				ShutdownManager.ShuttingDown -= new ShutdownHandler (OnShutdown);
				log.Info ("TCP web server stopped");
			}
		}	    

		void StartListenerThread ()
		{
			log.Info ("TCP web server listening for connections");
			
			while (running)
			{
				// A null address with size 0 means the peer address is not returned. SetLastError
				// on the import lets GetLastError below read errno.
				int fd = accept (4, System.IntPtr.Zero, 0);

				// Only descriptors above zero are handed off. A failed accept is retried, unless
				// descriptor 4 is no listening socket, where a retry would only spin.
				if (fd > 0)
					ZenThreadPool.SharedPool.RunThread (new WaitCallback (HandleConnection), new UnixStream (fd));
				else {
					Errno e = Stdlib.GetLastError ();
					if (e == Errno.EBADF || e == Errno.ENOTSOCK || e == Errno.EINVAL) {
						log.Error ("Descriptor 4 is no listening socket; the TCP web server stops");
						break;
					}
				}
			}
		}

		[DllImport ("libc", SetLastError=true, CharSet=CharSet.Ansi)]
		private static extern int accept (int fd, IntPtr sockaddr, int size);

		void HandleConnection (object data)
		{
			UnixStream stream = (UnixStream)data;

			try {
				HttpHandler handler = new HttpHandler (stream);
				
				// Each connection gets its own HttpHandler, filled with every registered path
				// handler.
				if (handlers != null)
					foreach (string path in handlers.Keys)
						handler.AddHandler (path, (HttpHandlerDelegate)handlers[path]);
				
				handler.DefaultHandler = default_handler;
				handler.Process ();
			} catch (System.IO.IOException e) {
				// I/O errors log only the message; other exceptions log in full.
				log.Info ("TCP web server failed to process request: " + e.Message);
			} catch (Exception e) {
				log.Info ("TCP web server failed to process request: " + e);
			}
		}
	}
}
