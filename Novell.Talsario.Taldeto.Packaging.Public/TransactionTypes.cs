/*
 * Enumerations for the kinds of resolvable and their resolver status, with explicit numeric
 * values. Invalid is -1, outside the non-negative range of real kinds.
 */
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging.Public
{
	public enum ResolvableType {
		Package    = 0,
		Script     = 1,
		Message    = 2,
		Patch      = 3,
		Pattern    = 4,
		Product    = 5,
		Selection  = 6,
		Language   = 7,
		Atom       = 8,
		SrcPackage = 9,
		Invalid    = -1
	};

	/// <summary>
	/// Zero is Undetermined, so a default status means no judgement yet.
	/// </summary>
	public enum ResolvableStatus {
		Undetermined = 0,
		Unneeded     = 1,
		Satisfied    = 2,
                Broken       = 3,
	};
}
