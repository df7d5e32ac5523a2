/*
 * A log4net appender that forwards LogMessage events to a remote central log service over SOAP.
 * Append fills in a missing component name and severity and puts the message on a static queue
 * capped at 1000 entries; each constructed appender starts a background thread that drains it
 * through SendEvent. The proxy, queue and run flag are static, so all instances share them, a
 * later constructor replaces the proxy, and Stop clears the flag for all of them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace Novell.Talsario.Taldeto
{
	public class ZenAppender : AppenderSkeleton
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(
					ZenAppender));
		protected override bool RequiresLayout {
			get { return false; }
		}

		private static CentralLogServiceRemoteService serviceProxy;
		private static bool threadRun = true;
		private static BlockingQueue queue = new BlockingQueue ();
		
		public ZenAppender (string url)
		{
			serviceProxy = (CentralLogServiceRemoteService) SoapUtility.CreateProxy (url, typeof (CentralLogServiceRemoteService));
			
			ZenThreadPool.SharedPool.RunThread (new ThreadStart (ProcessQueue));
		}

		protected override void Append (LoggingEvent logEvent)
		{
			LogMessage logMessage = logEvent.MessageObject as LogMessage;
			
			// Events whose message object is not a LogMessage are ignored.
			if (logMessage == null)
				return;
			
			if (logMessage.ComponentName == null)
				logMessage.ComponentName = logEvent.LoggerName;

			if (logMessage.Severity == null)
				logMessage.Severity = logEvent.Level;

			if (queue.Count >= 1000)
				log.Info ( "Logging queue is full. Message dropped: " +
						logEvent.RenderedMessage);
			else
				queue.Insert (logMessage);
		}

		private static void ProcessQueue ()
		{
			while (threadRun)
				SendEvent ((LogMessage) queue.Get ());
		}

		public void Stop ()
		{
			threadRun = false;
		}

		[MethodImpl (MethodImplOptions.Synchronized)]
		private static void SendEvent (LogMessage msg)
		{
			try
			{
				logEventRequest request = new logEventRequest ();
				request.arg0 = msg.XmlSerialize().Substring (40);
				request.arg1 = msg.ComponentName;
				request.arg2 = msg.Log4JSeverity;
				
				serviceProxy.logEvent (request);
				// Remove runs only after logEvent returns without throwing.
				queue.Remove ();
			}
			catch (System.Net.WebException ex)
			{
				// After Stop, web failures return quietly, with no logging or sleeping.
				if (!threadRun)
					return;
				
				// A connection failure pauses the sender 5 seconds and a timeout 2 seconds before
				// the loop calls SendEvent again; other web errors are logged with no pause.
				if (ex.Status == System.Net.WebExceptionStatus.ConnectFailure)
				{
					log.Info ( "Unable to connect to logging server", ex);
					Thread.Sleep (5000);
				}
				else if (ex.Status == System.Net.WebExceptionStatus.Timeout)
				{
					log.Info ( "Response timeout from logging server", ex);
					Thread.Sleep (2000);
				}
				else
					log.Info ( "Unable to send message to logging server", ex);
			}
			catch (Exception ex)
			{
				// Only network failures are retried; any other failure drops the message, so it
				// does not hold up the ones after it.
				queue.Remove ();
				log.Info ( "Unable to send message to logging server", ex);
			}
		}
	}
}
