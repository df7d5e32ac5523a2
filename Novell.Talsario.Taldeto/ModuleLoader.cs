/*
 * Finds plug-in assemblies in a default directory and in any colon-separated directories from
 * TALDETO_MODULE_PATH, loads every .dll found, and initializes each module type by calling its
 * public static ModuleInit, whose returned ModuleInfo is kept in a static list. ModuleLoaded fires
 * for each initialized module, and LoadingDone fires once after a full scan. Failures are logged
 * and skipped: per assembly when loading or type enumeration fails, and per type when ModuleInit
 * is missing or throws.
 */
namespace Novell.Talsario.Taldeto {

using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Policy;
using log4net;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

public class ModuleLoader {
	
	private static readonly ILog log = LogManager.GetLogger (typeof (ModuleLoader));
	
	private static ArrayList assemblies;
	private static ArrayList modules;
	private static ArrayList directories;

	public static ModuleInfo[] Modules {
		get { return (ModuleInfo []) modules.ToArray (typeof (ModuleInfo)); }
	}
	
	public static event EventHandler LoadingDone;
	public static event ModuleHandler ModuleLoaded;

	static ModuleLoader () {
		assemblies = new ArrayList ();
		modules = new ArrayList ();
		directories = new ArrayList ();
		
		// Add default module directory paths
		AddDirectory ("/usr/lib/taldeto/modules");

		// Allow taldeto module paths to be specified via an env variable also
		string modulePathEnvVariable = Environment.GetEnvironmentVariable ("TALDETO_MODULE_PATH");
		if (modulePathEnvVariable != null) {
			string[] paths = modulePathEnvVariable.Split (':');
			foreach (string dir in paths) {
				AddDirectory (dir);
			}
		}
		
		// Reset the list, because modules may be loaded from the current dir for testing
		modules = new ArrayList ();
	}


	private static void AddDirectory (string dir) {
		directories.Add (dir);
		// Appending to the private probing path lets the runtime resolve dependencies that sit
		// beside modules in these directories.
		AppDomain.CurrentDomain.AppendPrivatePath (dir);
	}

	public static void Load () {
		foreach (string dir in directories) {
			// Missing directories, including empty segments from the environment variable, are
			// skipped without a message.
			if (!Directory.Exists (dir)) {
				continue;
			}
			
			foreach (string path in Directory.GetFiles (dir, "*.dll")) {
				Load (path);
			}
		}

		foreach (ModuleInfo info in modules) {
			log.Info (string.Format ("Loaded '{0}' - '{1}'", info.Name, info.Description));
		}

		if (LoadingDone != null) {
			LoadingDone (null, new EventArgs ());
		}
	}

	public static void Load (string assemblyPath) {
		try {
			Assembly moduleAssembly = Assembly.LoadFrom (assemblyPath);
			// An assembly is added to the list only after one of its types initializes, so a
			// second load of the same file is skipped, but an assembly whose modules all failed is
			// initialized again.
			if (!assemblies.Contains (moduleAssembly)) {
				Init (moduleAssembly);
			}
		} catch (Exception e) {
			LogMessage message = new LogMessage ("Novell.Talsario.Taldeto.MODULE_LOAD_ERROR", assemblyPath, e.Message); 
			log.Error (message);
			log.Debug (string.Format (GettextCatalog.GetString ("Could not load module \"{0}\": {1}"), assemblyPath, e));
		}
	}

	private static void Init (Assembly a) {
		foreach (Type t in a.GetTypes ()) {
			// The interface is matched by simple name, so an interface called IModule in any
			// namespace counts.
			if ((t.GetInterface ("IModule") == null) && 
			    (Attribute.GetCustomAttribute (t, typeof (ModuleAttribute)) == null)) {
				continue;
			}

			MethodInfo method = t.GetMethod ("ModuleInit", 
					BindingFlags.Static | 
					BindingFlags.Public |
					BindingFlags.InvokeMethod);
			
			if (method == null) {
				LogMessage message = new LogMessage ("Novell.Talsario.Taldeto.MODULE_LOAD_ERROR", t.ToString (), "No ModuleInit method");
				log.Error (message);
				log.Debug (string.Format (GettextCatalog.GetString ("Could not initialize module \"{0}\": {1}"), t, GettextCatalog.GetString ("No ModuleInit method")));
				continue;
			}

			try {
				// A ModuleInit that takes parameters or returns something other than ModuleInfo
				// throws here and is caught below, so nothing is recorded for that type.
				ModuleInfo info = (ModuleInfo) method.Invoke (null, null);
				modules.Add (info);
				assemblies.Add (a);
				if (ModuleLoaded != null) {
					ModuleLoaded (info, a);
				}
			} catch (Exception e) {
				log.Info (string.Format ("Could not load module '{0}': {1}", t, e));
				LogMessage message = new LogMessage ("Novell.Talsario.Taldeto.MODULE_LOAD_ERROR", t.ToString (), e.Message);
				log.Error (message);
				log.Debug (string.Format (GettextCatalog.GetString ("Could not initialize module \"{0}\": {1}"), t, e));
			}
		}
	}
	
	/// <summary>
	/// The name comparison is exact and case-sensitive.
	/// </summary>
	public static bool QueryModule (string name) {
		foreach (ModuleInfo info in modules) {
			if (name == info.Name)
				return true;
		}
		
		return false;
	}
}

}
