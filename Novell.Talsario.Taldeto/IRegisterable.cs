using System;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// A service that can register again with a new key (ServiceManager.Register).
	/// </summary>
	public interface IRegisterable
	{
		Progress Register (string key);
	}
}
