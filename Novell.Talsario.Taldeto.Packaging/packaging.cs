/*
 * Declares the packaging contracts shared by services and transactions. These are the read-only
 * IResolvable view of packages and patches, delegates for media and package events, enums for
 * version comparisons, importance and history operations, and plain structs for resolver results,
 * rollback sets and backed-up files.
 */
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

	public delegate void PackageHandler(Object o, Package pkg);

	public enum ResolvableOperation
	{
		Any		        = 0,
		Equals		    = 1,
		LessThan		= 2,
		LessThanEquals	= 3,
		GreaterThan	    = 4,
		GreaterThanEquals=5,
		NotEquals		= 6,
		/// <summary>
		/// Has no explicit value, so it takes 7, one more than NotEquals.
		/// </summary>
		None,
		Invalid			= -1
	}
			
	public enum PackageImportance
	{
		Necessary 	    = 0,
		Urgent          = 1,
		Suggested       = 2,
		Feature         = 3,
		Minor           = 4,
	    Invalid         = -1
	}

	public enum PackageOperation
	{
	    None    = 0,
	    Install = 1,
	    Removal = 2,
        /// <summary>
        /// In Transaction history, Upgrade entries carry both the old and new package, Install only
        /// the new one, and Removal only the old one.
        /// </summary>
        Upgrade = 3
	}

    public struct ResolvedItem
    {
        public Novell.Talsario.Taldeto.Packaging.Public.ResolvedItemType Type;

        public IResolvable Resolvable;

        public string[] Details;
    }

	public struct RollbackInfo
	{
		public Package[] Installs;

		public Package[] Removals;
		
		public PackageHistoryFile[] Files;
	}

	public struct PackageHistoryFile
	{
		public string Name;

		/// <summary>
		/// Filled from the value RollbackManager.BackupFile returns for the original path.
		/// </summary>
		public string BackupName;

		public string Target;

		/// <summary>
		/// Copied from UnixFileInfo.Protection when the file is backed up before removal.
		/// </summary>
		public Mono.Unix.Native.FilePermissions Mode;
	}
}
