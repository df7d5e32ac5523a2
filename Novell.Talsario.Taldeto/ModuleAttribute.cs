/*
 * Marks a class or struct that ModuleLoader should initialize as a module even when it lacks the
 * IModule interface.
 */
namespace Novell.Talsario.Taldeto {

using System;

[AttributeUsage(AttributeTargets.Class |
		AttributeTargets.Struct,
		AllowMultiple=true)]
public class ModuleAttribute : Attribute {
	public ModuleAttribute() {
	}
}

}
