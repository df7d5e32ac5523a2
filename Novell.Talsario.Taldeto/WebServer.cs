/*
 * Base for servers that route requests by path. Subclasses implement Run and Stop and use the
 * handlers table, default handler and running flag kept here.
 */
using System;
using System.Collections;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	abstract class WebServer {
		protected Hashtable handlers;

		protected HttpHandlerDelegate default_handler;

		protected bool running;

		public abstract void Run ();

		public abstract void Stop ();
		
		protected WebServer ()
		{
			handlers = new Hashtable ();
		}

		public HttpHandlerDelegate DefaultHandler {
			get { return default_handler; }
			set { default_handler = value; }
		}

		public bool IsRunning {
			get { return running; }
		}

		public void AddHandler (string path, HttpHandlerDelegate handler_delegate)
		{
			// Registering a path twice throws ArgumentException, so each path maps to exactly one
			// delegate.
			if (handlers == null)
				handlers = new Hashtable ();
			else if (handlers.Contains (path))
				throw new ArgumentException (String.Format (GettextCatalog.GetString ("A handler already exists for {0}"), path));
					     
			handlers [path] = handler_delegate;
		}
	}
}
