/*
 * Marker with no data; AutoRegister skips any ICommand type carrying it directly.
 */
using System;

namespace Novell.Talsario.Utility
{
	public class HiddenAttribute : Attribute
	{
		public HiddenAttribute ()
		{
		}
	}
}
