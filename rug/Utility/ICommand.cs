/*
 * Contract for a named command with aliases and help text, run on an argument array and stopped by
 * a Unix signal.
 */
namespace Novell.Talsario.Utility
{
	public interface ICommand
	{
		string Name { get; }
		string[] Aliases { get; }
		string Description { get; }
		string Arguments { get; }
		string Category { get; }
		void Terminate(Mono.Unix.Native.Signum sig);
		void Execute (string[] arguments);
	}
}
