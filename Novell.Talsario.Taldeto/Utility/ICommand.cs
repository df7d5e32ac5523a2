/*
 * Describes a runnable command: its name, alias, help texts, category and Execute entry point.
 */
namespace Novell.Talsario.Utility
{
	public interface ICommand
	{
		string Name { get; }
		string Alias { get; }
		string Description { get; }
		string Arguments { get; }
		string Category { get; }
		void Execute (string[] arguments);
	}
}
