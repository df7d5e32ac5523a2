/*
 * Transaction option flags and the per-item result records that a successful resolve returns
 * inside ResolverInfo.Items.
 */
using System;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging.Public
{
    /// <summary>
    /// Bit flags meant to be combined, for example DryRun | DownloadOnly gives 3; None is zero.
    /// </summary>
    public enum TransactionFlags
    {
	None = 0,
        DryRun = 1 << 0,
        DownloadOnly = 1 << 1,
	AllowReinstalls = 1 << 2
    };


    public enum ResolvedItemType
    {
        Install = 0,
        /// <summary>
        /// Values are not in declaration order: Remove is 1 and Upgrade is 2.
        /// </summary>
        Upgrade = 2,
        Remove = 1
    };

    [Serializable]
    public struct ResolvedItemInfo
    {
        public ResolvedItemType Type;
        public ResolvableInfo Resolvable;
        public string[] Details;
    }

}
