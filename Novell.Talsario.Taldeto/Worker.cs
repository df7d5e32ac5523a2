using System;

namespace Novell.Talsario.Taldeto {

	[Serializable]
	class Worker {
		ApplicationHost host;
		HttpHandler handler;

		public Worker (HttpHandler handler, ApplicationHost host)
		{
			this.handler = handler;
			this.host = host;
		}

		// run when a new socket arrives
		public void Run ()
		{
			try {
				// call RcdWorkerRequest
				// call process on it
				RcdWorkerRequest rcd_request = new RcdWorkerRequest (handler, host);
				rcd_request.ProcessRequest ();
			} catch (Exception e) {
				Console.WriteLine (e);
				return; // exception, but recover
			}
		}
	}	
}
