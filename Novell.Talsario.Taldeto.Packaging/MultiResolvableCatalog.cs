/*
 * Presents several catalogs as one. Adding or removing a collection raises one added or removed
 * event per package it holds. Enumeration and queries build a MultiEnumerable over the member
 * catalogs, or over each catalog's own query result, in the order the catalogs were added.
 */
using System;
using System.Collections;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
namespace Novell.Talsario.Taldeto.Packaging {
	public class MultiResolvableCatalog : ResolvableCatalog {
		ArrayList collections = new ArrayList ();

		public MultiResolvableCatalog ()
		{
		}
		
		public void AddCollection (ResolvableCatalog collection)
		{
			// In both AddCollection and RemoveCollection the list changes before the per-package
			// events fire.
			collections.Add (collection);
			foreach (Package p in collection) {
				EmitAdded (p);
			}
		}

		public void RemoveCollection (ResolvableCatalog collection)
		{
			collections.Remove (collection);
			foreach (Package p in collection) {
				EmitRemoved (p);
			}
		}

		public bool Contains (ResolvableCatalog collection)
		{
			return collections.Contains (collection);
		}

		public override IEnumerator GetEnumerator ()
		{
			MultiEnumerable me = new MultiEnumerable ();
			foreach (ResolvableCatalog c in collections) {
				me.Add (c);
			}
			return me.GetEnumerator ();
		}

		public override IEnumerable Query (IList query)
		{
			MultiEnumerable me = new MultiEnumerable ();
			foreach (ResolvableCatalog c in collections) {
				me.Add (c.Query (query));
			}
			return me;
		}

		public override IEnumerable Query (params object[] query)
		{
			MultiEnumerable me = new MultiEnumerable ();
			foreach (ResolvableCatalog c in collections) {
				me.Add (c.Query (query));
			}
			return me;
		}
	}
}
