/*
 * Holds the build's version string as a compile-time constant.
 */
namespace Novell.Talsario.Taldeto {
	public class BuildConfig {
		public const string VERSION = "7.1.1";
	}
}
