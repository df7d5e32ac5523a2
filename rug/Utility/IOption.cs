/*
 * Describes an option with short and long names, a settable value of a stated type, and a hidden
 * flag.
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
		bool Hidden { get; }
	}
}
