using System;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// A feature of a ZenService, created by name from the service's service.xml and mounted with
	/// the URLs listed there.
	/// </summary>
	public interface ICapability : IDisposable
	{
		string Name { get; }

		Progress Mount (ZenService service, string name, string[] uris);
		Progress Refresh ();
	}
}
