using System;

namespace Novell.Talsario.Taldeto.Scheduling
{
	/// <summary>
	/// A period in which a schedule must not fire.
	/// </summary>
	public interface IBlackout
	{
		bool IsBlackedOut (DateTime time);
	}

	public enum RecurrenceType
	{
		Daily,
		Weekly,
		Biweekly,
		Monthly,
		Yearly,
		Custom
	}
}
