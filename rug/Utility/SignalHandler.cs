/*
 * Two delegate types: one takes a Unix signal number, the other takes no arguments.
 */
namespace Novell.Talsario.Utility
{
	internal delegate void SignalHandler(Mono.Unix.Native.Signum sig);

	internal delegate void SignalRestorer();
}
