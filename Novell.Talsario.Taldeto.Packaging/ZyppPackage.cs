/*
 * Stands for a zypp package with no download step: Fetch returns a Progress that is already
 * finished.
 */
using System;

using Novell.Talsario.Taldeto.Public;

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
			Progress p = new Progress ("fake zypp package download");
			p.Finish ();
			return p;
		}
	}
}
