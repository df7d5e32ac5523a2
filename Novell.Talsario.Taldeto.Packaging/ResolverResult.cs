/*
 * Holds a resolver outcome: either an array of resolved items or a failure message. IsSuccessful
 * only tests whether the item array is non-null, so constructing with a null array yields a failed
 * result whose FailureInfo is also null. Installs, Upgrades and Removals filter the items by type
 * on every access and return null when the result failed.
 */
using System;
using System.Collections;

using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class ResolverResult
	{
		ResolvedItem[] items;
		string failureInfo;

		public ResolverResult (ResolvedItem[] items)
		{
			this.items = items;
			failureInfo = null;
		}

		public ResolverResult (string failureInfo)
		{
			this.failureInfo = failureInfo;
			items = null;
		}
		
		public bool IsSuccessful {
			get { return items != null; }
		}
		
		public ResolvedItem[] Items {
			get { return items; }
		}
		
		public string FailureInfo {
			get { return failureInfo; }
		}
		
		public IResolvable[] Installs {
			get { return GetResolvablesByType (ResolvedItemType.Install); }
		}

		public IResolvable[] Upgrades {
			get { return GetResolvablesByType (ResolvedItemType.Upgrade); }
		}

		public IResolvable[] Removals {
			get { return GetResolvablesByType (ResolvedItemType.Remove); }
		}
		
		/// <summary>
		/// Builds a new array on each call, keeping the items' order. It returns an empty array,
		/// not null, when a successful result has no item of that type.
		/// </summary>
		IResolvable[] GetResolvablesByType (ResolvedItemType type)
		{
			if (!IsSuccessful)
				return null;

			ArrayList resolvables = new ArrayList ();
			foreach (ResolvedItem item in items) {
				if (item.Type == type)
					resolvables.Add (item.Resolvable);
			}
			return (IResolvable[]) resolvables.ToArray (typeof (IResolvable));
		}
		
	}
}
