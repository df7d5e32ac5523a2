/*
 * Holds compile-time install paths, all but SYSCONFDIR rooted at PREFIX (MODULEDIR becomes
 * /usr/lib/rug/modules, for example), plus version 7.1.1 as three integers.
 */
namespace Novell.Talsario.Rug {
  public class BuildConfig {
    public const string PREFIX = "/usr";
    public const string SYSCONFDIR = "/etc";
    public const string DATADIR    = PREFIX + "/share";
    public const string LIBDIR     = PREFIX + "/lib";
    public const string MODULEDIR  = LIBDIR + "/rug/modules";
    public const string LOCALEDIR  = DATADIR + "/locale";

    public const int MAJOR_VERSION = 7;
    public const int MINOR_VERSION = 1;
    public const int MICRO_VERSION = 1;
  }
}
