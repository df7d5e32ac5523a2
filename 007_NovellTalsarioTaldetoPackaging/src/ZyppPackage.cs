using System;

using Novell.Talsario.Taldeto.Network;
using Novell.Talsario.Taldeto.Search;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Xmpp;
using Queries = Novell.Talsario.Taldeto.Packaging.Queries;
using PropKeys = Novell.Talsario.Taldeto.PropertyKeys;

using Novell.Talsario.Taldeto.Sqlite;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class ZyppPackage : SqlPackage
	{
		// constructors
		public ZyppPackage () : base()
		{ }

		//		
		// fetching/refetching storage
		//
		public override Progress Fetch ()
		{
			// zypp handles its own media, so returning a finished progress lets Transaction go
			// straight to the install.
			Progress p = new Progress ("fake zypp package download");
			p.Finish ();
			return p;
		}
	}
}
