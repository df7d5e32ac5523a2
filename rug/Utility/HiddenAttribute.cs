/*
 * Marker attribute that carries no data beyond its presence on a type.
 */
using System;

namespace Novell.Talsario.Utility {
	public class HiddenAttribute : Attribute {
    public HiddenAttribute ()
    {
    }
	}
}
