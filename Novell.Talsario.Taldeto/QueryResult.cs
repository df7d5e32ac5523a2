using System;
using System.Collections;

namespace Novell.Talsario.Taldeto {

	// After executing a query, a QueryEngine will *return* an instance
	// of this class.  That way, the query can be executed lazily, rather
	// than all at once up front, and callers can use a foreach loop over
	// over the query results.

	public class QueryResult: IEnumerable, IEnumerator, IDisposable {
		/// <summary>
		/// Each MoveNext asks the engine for the next match and expects it to set 'match' on this
		/// object.
		/// </summary>
		public QueryEngine engine;
		
		// The caller's query criteria.
		public QueryPart[] queryParts;
		
		// An IEnumerator over the list of objects we matched
		// against the above query criteria.
		private IEnumerator queryData;
		
		// A matching element that the caller can grab.
		public object match;
		
		private QueryResult () {}

		public QueryResult (QueryEngine e, IEnumerator d, QueryPart[] p)
		{
			queryParts = p;
			queryData = d;
			engine = e;
		}

		// IEnumerator methods
		public object Current {
			get { return(match); }
		}
	        
		public bool MoveNext ()
		{
			// The engine moves queryData forward and stores the match found; Current stays valid
			// until the next call.
			return engine.GetNextQueryMatch (queryData, this);
		}

		public void Reset ()
		{
			queryData.Reset ();
			match = null;
		}

		public IEnumerator GetEnumerator ()
		{
			// With no criteria, the underlying enumerator is returned directly and every item is
			// yielded unfiltered.
			if (queryParts.Length < 1)
				return queryData;
			return this;
		}

		public void Dispose ()
		{
			// Disposes the underlying enumerator only if it supports IDisposable.
			IDisposable disposable = queryData as IDisposable;
			if (disposable != null)
				disposable.Dispose ();
		}
	}
}
