/*
 * Immutable pair of a bundle's name and version, used to build history entries.
 */
using System;

namespace Novell.Talsario.Taldeto
{
	public class BundleSpec
	{
		private string name;
		private int version;

		public BundleSpec (string name, int version)
		{
			this.name = name;
			this.version = version;
		}
		
		public string Name
		{
			get { return name; }
		}
		public int Version
		{
			get { return version; }
		}
	}
}
