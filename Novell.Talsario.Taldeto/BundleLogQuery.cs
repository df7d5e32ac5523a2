using System;
using System.Collections;
using System.IO;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// Query engine class for bundle log entries; its only constructor is private.
	/// </summary>
	public class BundleLogQuery: QueryEngine
	{
		static BundleLogQuery engine = new BundleLogQuery (typeof (BundleLogEntry));
		BundleLogEntry current_entry;
		
		private BundleLogQuery (Type t): base (t)
		{
		}

		/// <summary>
		/// The entries of the history files that the query matches; the query takes the form of
		/// the daemon's other queries, over BundleLogEntry's properties.
		/// </summary>
		public static BundleLogEntry [] Query (IList query)
		{
			ArrayList entries = new ArrayList ();
			foreach (string file in BundleLog.Instance.GetFiles ()) {
				foreach (string line in File.ReadAllLines (file)) {
					BundleLogEntry entry = BundleLogEntry.ParseLine (line);
					if (entry != null)
						entries.Add (entry);
				}
			}

			ArrayList matches = new ArrayList ();
			foreach (BundleLogEntry entry in engine.Query (entries, query))
				matches.Add (entry);
			return (BundleLogEntry []) matches.ToArray (typeof (BundleLogEntry));
		}
	}
}
