/*
 * An ArrayList typed for ResolvableDep at its edges. Add and ToArray hide the base members with
 * new, so code holding a plain ArrayList reference can still add other objects, and ToArray then
 * fails its cast.
 */
using System.Collections;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class ResolvableDepCollection
		: ArrayList
	{
		public ResolvableDepCollection ()
		{
		}
		public ResolvableDepCollection (int length) 
			: base (length)
		{
		}
	
		new public void Add (ResolvableDep dep)
		{
			base.Add (dep);
		}
		
		public ResolvableDep[] ToArray ()
		{
			return (ResolvableDep[]) base.ToArray (typeof (ResolvableDep));
		}
	}
}
