using System;

using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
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
		/// None has no explicit value, so it takes 7 from NotEquals; inserting a member above it
		/// shifts that number.
		/// </summary>
		None,
		/// <summary>
		/// Invalid is -1, outside the 0–7 range of real operators.
		/// </summary>
		Invalid			= -1
	}
			
	public enum PackageImportance
	{
		Necessary 	    = 0,
		Urgent          = 1,
		Suggested       = 2,
		Feature         = 3,
		Minor           = 4,
	    /// <summary>
	    /// Invalid sits at -1, below every real importance level.
	    /// </summary>
	    Invalid         = -1
	}

	public enum PackageOperation
	{
	    None    = 0,
	    Install = 1,
	    Removal = 2,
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

		public string BackupName;

		public string Target;

		public Mono.Unix.Native.FilePermissions Mode;
	}
}
