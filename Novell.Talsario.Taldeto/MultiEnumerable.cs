/*
 * Enumerates several collections one after another, in the order they were added, as if they were
 * one sequence. Each inner enumerator is created only when the previous one is exhausted, and it
 * is disposed when enumeration moves past it.
 */
namespace Novell.Talsario.Taldeto {

using System;
using System.Collections;

public class MultiEnumerable : IEnumerable {

	private ArrayList enumerables;

	public MultiEnumerable () {
		enumerables = new ArrayList ();
	}

	public MultiEnumerable (IEnumerable item) : this () {
		this.Add (item);
	}

	public void Add (IEnumerable item) {
		enumerables.Add (item);
	}
	
	public void Remove (IEnumerable item) {
		enumerables.Remove (item);
	}
	
	public bool Contains (IEnumerable item) {
		return enumerables.Contains (item);
	}
	
	public IEnumerator GetEnumerator () {
		return new MultiEnumerator (enumerables);
	}

	private class MultiEnumerator : IEnumerator, IDisposable {
		IEnumerator multiEnumerator;
		IEnumerator currentEnumerator;
		
		public MultiEnumerator (IEnumerable collections) {
			// Holds an enumerator over the live list, so adding or removing collections during
			// enumeration makes the next outer advance throw.
			multiEnumerator = collections.GetEnumerator ();
			MultiNext ();
		}

		public object Current {
			get {
				return currentEnumerator.Current;
			}
		}

		private void MultiNext () {
			Dispose ();
			if (multiEnumerator.MoveNext ()) {
				currentEnumerator = ((IEnumerable) multiEnumerator.Current).GetEnumerator ();
			} else {
				currentEnumerator = null;
			}
		}

		public bool MoveNext () {
			if (currentEnumerator == null) {
				return false;
			}

			bool result = currentEnumerator.MoveNext ();
			if (result) {
				return true;
			} else {
				MultiNext ();
				// The recursion skips empty collections: for [], [1, 2], [3] the sequence is 1, 2,
				// 3, and it ends once MultiNext finds no further collection.
				return MoveNext ();
			}

		}

		public void Reset () {
			multiEnumerator.Reset ();
			MultiNext ();
		}

		public void Dispose () {
			IDisposable d = currentEnumerator as IDisposable;
			if (d != null) {
				d.Dispose ();
			}
		}
	}
}
}
