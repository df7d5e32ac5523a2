using System;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// Query engine class for bundle log entries; its only constructor is private.
	/// </summary>
	public class BundleLogQuery: QueryEngine
	{
		BundleLogEntry current_entry;
		
		private BundleLogQuery (Type t): base (t)
		{
		}
	}
}
