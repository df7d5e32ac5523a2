/*
 * Declares delegate types for signal, progress, module-load, HTTP handler and end-of-request
 * callbacks; the last two are visible only inside the assembly.
 */
using System;
using System.Reflection;

using Mono.Unix.Native;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	public delegate void SignalHandler (Signum sig);

	public delegate void ProgressUpdate (Progress progress);

	public delegate void ModuleHandler (ModuleInfo info, Assembly assembly);

	internal delegate void HttpHandlerDelegate (HttpHandler handler);

	internal delegate void EndOfRequestHandler (RcdWorkerRequest request);
}
