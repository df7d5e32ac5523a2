using System;
using System.Runtime.Serialization;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// The error the daemon reports to its clients; the message is a format string with its
	/// arguments. It crosses remoting, so it keeps its message when serialized.
	/// </summary>
	[Serializable]
	public class ZenException : Exception
	{
		public ZenException (string format, params object[] args)
			: base (args == null || args.Length == 0 ? format : String.Format (format, args))
		{
		}

		protected ZenException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
	}
}
