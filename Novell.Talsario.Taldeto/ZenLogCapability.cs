/*
 * A capability that, when mounted, adds a ZenAppender for its first URI to the root log4net
 * logger, sending log events to that remote service. Mount and Refresh both return a Progress that
 * is already finished, and Refresh does nothing else.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace Novell.Talsario.Taldeto
{
	[Serializable]
	public class ZenLogCapability : ICapability
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ZenLogCapability));
		
		public string Name {
			get { return "Log"; }
		}
		
		public Progress Mount (ZenService service, string name, string[] uris)
		{
			log.Info ("Mounting...");
			log4net.Repository.Hierarchy.Hierarchy h =
				log4net.LogManager.GetRepository() as log4net.Repository.Hierarchy.Hierarchy;
			h.Root.AddAppender (new ZenAppender (uris [0]));			

			Progress p = new Progress ("ZenLogCapability");

			p.Finish ();
			return p;
		}

		public Progress Refresh ()
		{
			Progress p = new Progress ("ZenLogCapability");

			p.Finish ();
			return p;
		}

		public void Dispose ()
		{
			log.Info ("Disposing...");
		}
	}
}
