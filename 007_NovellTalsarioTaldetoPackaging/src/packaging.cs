using System;
using System.Collections;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	// some delegates and enums 
	public delegate void MediaChangeRequired(string mediaLabel, string message);
	
	public delegate void PackageCollectionHandler (object o, ICollection pkgs);

	// This is the interface to which all packages adhere.
	public interface IResolvable
	{		
		//declare all props as read-only, do not expose setters
		long Id {
			get;
		}

		string Name {
			get;
		}
		
		int Epoch {
			get;
		}

		string Version {
			get;
		}

		string Release {
			get;
		}

		Arch Arch {
			get;
		}

		bool IsInstalled {
			get;
		}

		Catalog Catalog {
			get;
		}

		string Summary {
			get;	
		}

		string Description {
			get;
		}

		int InstalledSize {
			get;
		}

		bool IsLocal {
			get;
		}

		ResolvableStatus Status {
			get;
		}

		string Category {
			get;
		}

		string License {
			get;
		}

		ICollection Requires {
			get;
		}
		ICollection Provides {
			get;
		}
			
		ICollection Conflicts {
			get;
		}

		ICollection Obsoletes {
			get;
		}

		string VersionToString ();
	}
}
