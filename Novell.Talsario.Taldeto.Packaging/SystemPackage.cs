/*
 * Represents a package already installed on the system. Fetching it is not supported, and
 * FromDatabase loads the installed packages and tags each one with the given catalog.
 */
using System;
using System.Collections;

using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class SystemPackage
		: SqlPackage
	{	
		public SystemPackage ()
		{
		}

		/// <summary>
		/// Always throws, since an installed package has nothing to download.
		/// </summary>
		public override Progress Fetch ()
		{
			throw new NotSupportedException ();
		}
		
		/// <summary>
		/// Changes the Catalog of every loaded package in place and returns the same list.
		/// </summary>
		public static ArrayList FromDatabase (Catalog catalog)
		{
			ArrayList packages = GetInstalledPackages ();
			foreach (Package package in packages)
				package.Catalog = catalog;
			return packages;
		}
	}
}
