/*
 * Describes one command-line option: its short and long names, help text and typed value.
 */
namespace Novell.Talsario.Utility
{
	using System;

	public interface IOption
	{
		char ShortName { get; }
		string LongName { get; }
		string Description { get; }
		object Value { get; set; }
		Type ValueType { get; }
	}
}
