/*
 * Enumerates three parse states; None is zero, the enum's default value.
 */
namespace Novell.Talsario.Utility
{
	internal enum ParseState
	{
		None = 0,
		CommandOption = 1,
		OptionValue = 2
	}
}
