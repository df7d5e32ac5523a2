/*
 * Writes thread-pool debug messages at Info level through log4net, formatted with String.Format,
 * but only while the TALDETO_THREAD_POOL_DEBUG environment variable is set.
 */
using System;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using log4net;
using log4net.Appender;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	internal class PoolLog
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ZenThread));

		public static void Debug (string msg, params object [] args)
		{
			if (Environment.GetEnvironmentVariable ("TALDETO_THREAD_POOL_DEBUG") == null)
				return;

			log.Info (String.Format (msg, args));
		}
	}
}
