/*
 * Interfaces for importing a file, querying and changing installed packages, patches, patterns and
 * products, and running transactions. The package manager works as the hub. Its queries return the
 * data types, ResolveDependencies returns a ResolverInfo without changing anything, and Transact
 * or Rollback return an ITransaction. The caller drives that transaction through Start, watches
 * its download and transaction progress, and can Abort it. When the transaction progress sets
 * MediaChangeRequired, along with a label and message, the transaction exposes MediaChanged as the
 * matching call.
 */
using System;
using System.Collections;

using Novell.Talsario.Taldeto.Public;

/////////////////////////////////////////////////////////////////////////
//
// Importer
//
/////////////////////////////////////////////////////////////////////////

namespace Novell.Talsario.Taldeto.Packaging.Public
{

    public interface IImporter
    {
	    /// <summary>
	    /// Returns a progress object instead of a result, so the import is observed through
	    /// IProgress instead of completing in the call.
	    /// </summary>
	    IProgress Import (string file);
    }

}

/////////////////////////////////////////////////////////////////////////
//
// Package Manager
//
/////////////////////////////////////////////////////////////////////////

namespace Novell.Talsario.Taldeto.Packaging.Public
{
    public interface IPackageManager
    {
        PackageInfo[] Query (IList query);
        /// <summary>
        /// Each query has an IList form and a params form so terms can be passed inline; the shape
        /// of a query term is not fixed by this interface.
        /// </summary>
        PackageInfo[] Query (params object[] query);

        PackageInfo[] QueryLatest (IList query);
        
        PackageInfo QueryFile (string file);

	    string [] FileList (PackageInfo pkg);

        ResolvableDepsInfo GetPackageDependencyInfo (PackageInfo pkg);

        PackageInfo[] FindPackageForFile (string filename);

        PackageInfo[] GetAvailablePackages (CatalogInfo info);
        PackageInfo[] GetUpdates ();
        PackageInfo[] GetUpdates (CatalogInfo info);
        /// <summary>
        /// The subscribedOnly flag limits the search for the newest version of a name to subscribed
        /// catalogs.
        /// </summary>
        PackageInfo   GetLatestVersion (string name, bool subscribedOnly);

        ResolvableLockInfo[] GetLocks ();
        void AddLock (ResolvableLockInfo info);
        /// <summary>
        /// Locks are removed by the integer Id held in ResolvableLockInfo, not by passing the lock
        /// back.
        /// </summary>
        void RemoveLock (int lockId);

        /// <summary>
        /// Each result pairs a package with the dependency entry that matched, so callers can tell
        /// which provide, require or conflict was hit.
        /// </summary>
        PackageAndDepInfo[] WhatProvides (DepInfo info);
        PackageAndDepInfo[] WhatRequires (DepInfo info);
        PackageAndDepInfo[] WhatConflicts (DepInfo info);

        ITransaction GetCurrentTransaction ();

        /// <summary>
        /// Returns the same ResolverInfo shape as ResolveDependencies: check IsSuccess, then read
        /// Items or FailureInfo.
        /// </summary>
        ResolverInfo VerifySystem ();

        ResolverInfo ResolveDependencies (ResolvableInfo[] installs,
                            ResolvableInfo[] upgrades,
                            ResolvableInfo[] removals);
        /// <summary>
        /// The three arrays match the Installs, Upgrades and Removals properties of the returned
        /// ITransaction, and the flags come back through its Flags property.
        /// </summary>
        ITransaction Transact (ResolvableInfo[] inPackages,
                    ResolvableInfo[] upPackages,
                    ResolvableInfo[] outPackages,
                    TransactionFlags flags);

        ITransaction Rollback (DateTime when, TransactionFlags flags);
        /// <summary>
        /// Reports through out parameters what a rollback to the given time would install and
        /// remove, without returning a transaction.
        /// </summary>
        void GetRollbackActions (DateTime when,
                        out PackageInfo[] installs,
                        out PackageInfo[] removals);

        PackageLogInfo[] QueryLog (IList query);
        PackageLogInfo[] QueryLog (params object[] query);

        PackageInfo[] GetPackagesForBundle (BundleInfo bundle);

        CheckPoint[] GetCheckPoints ();
        CheckPoint LookupCheckPoint (string name);
        void AddCheckPoint (string name);
        /// <summary>
        /// The single-argument overload takes no date, unlike this one, which records the
        /// checkpoint at the given time.
        /// </summary>
        void AddCheckPoint (string name, DateTime date);
        void RemoveCheckPoint (CheckPoint cp);

        /// <summary>
        /// Returns raw bytes; their format is not defined by this interface.
        /// </summary>
        byte[] Dump ();

        PatchInfo[]    GetPatches ();
        PatchInfo[]    GetPatches (string catalogId);
        PatchInfo[]    QueryPatches (IList query);
        PatchInfo[]    QueryPatches (params object[] query);
        PatchInfo[]    QueryLatestPatches (IList query);
        PatchInfo      GetLatestPatch (string name, bool subscribedOnly);
        PatchInfo[]    GetPatchUpdates ();
        PatchInfo[]    GetPatchUpdates (CatalogInfo info);

        ResolvableDepsInfo     GetPatchDependencyInfo (PatchInfo patch);

        ResolvableInfo[] GetPatterns ();
        ResolvableInfo[] GetPatterns (string catalogId);
        ResolvableInfo[] QueryPatterns (IList query);
        ResolvableInfo[] QueryPatterns (params object[] query);
        ResolvableInfo[] QueryLatestPatterns (IList query);
        ResolvableInfo   GetLatestPattern (string name, bool subscribedOnly);

        ResolvableInfo[] GetProducts ();
        ResolvableInfo[] QueryProducts (IList query);
        ResolvableInfo[] QueryProducts (params object[] query);
        ResolvableInfo[] QueryLatestProducts (IList query);
        ResolvableInfo   GetLatestProduct (string name, bool subscribedOnly);
    }
}

/////////////////////////////////////////////////////////////////////////
//
// Transactions
//
/////////////////////////////////////////////////////////////////////////

namespace Novell.Talsario.Taldeto.Packaging.Public
{
    /// <summary>
    /// Exposes what a transaction will do and its two progress streams; Start begins the work and
    /// Abort reports through its bool result.
    /// </summary>
    public interface ITransaction
    {
        ResolvableInfo[] Installs { get; }
        ResolvableInfo[] Upgrades { get; }
        ResolvableInfo[] Removals { get; }

        TransactionFlags Flags { get; }

        IProgress DownloadProgress { get; }
        ITransactionProgress TransactionProgress { get; }

        void Start ();
        void MediaChanged ();
        bool Abort ();
    }

    public interface ITransactionProgress : IProgress
    {
        bool MediaChangeRequired { get; }
        string MediaLabel { get; }
        string MediaMessage { get; }
    }

}

/////////////////////////////////////////////////////////////////////////
//
// Resolver
//
/////////////////////////////////////////////////////////////////////////

namespace Novell.Talsario.Taldeto.Packaging.Public
{
    /// <summary>
    /// Lets a resolver run report progress and then hand back its ResolverInfo once done.
    /// </summary>
    public interface IResolverProgress : IProgress
    {
        ResolverInfo Result { get; }
    }
}
