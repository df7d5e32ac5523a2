/*
 * Logs SOAP request and response XML at debug level when the log-soap-xml preference is true.
 * ChainStream swaps the message stream for a memory buffer. ProcessMessage then copies that buffer
 * to the real stream after serialization, or fills it from the real stream before deserialization,
 * logging it either way. The preference is checked once per chain, and when it is false the stream
 * passes through untouched.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;

using log4net;

namespace Novell.Talsario.Taldeto
{
	public class DumpExtension : SoapExtension
	{
        static readonly ILog log = LogManager.GetLogger(typeof(DumpExtension));

		private Stream originalStream;
		private MemoryStream memoryStream;
		private bool active;
		
		public override object GetInitializer (LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			return 0;
		}

		public override object GetInitializer (Type webServiceType)
		{
			return 0;
		}

		public override void Initialize (object initializer)
		{
		}

		public override Stream ChainStream (Stream stream)
		{
			if (! PreferenceManager.GetBoolean ("log-soap-xml")) {
				active = false;
				return stream;
			}

			active = true;

			originalStream = stream;
			memoryStream = new MemoryStream ();
			// The framework now reads from or writes to this buffer instead of the real stream.
			return memoryStream;
		}

		public override void ProcessMessage (SoapMessage message)
		{
			if (! active) {
				return;
			}
			
			switch (message.Stage) {
			case SoapMessageStage.AfterSerialize:
				Dump (true);
				break;
			case SoapMessageStage.BeforeDeserialize:
				Dump (false);
				break;
			}
		}

		private void Dump (bool outgoing)
		{
			if (outgoing) {
				Dump (">>> Outgoing");
				// Forwards the serialized message; without this step the peer would receive
				// nothing.
				memoryStream.WriteTo (originalStream);
			} else {
				int bufsize = 0x1000;
				byte[] buffer = new byte [bufsize];
				int read;

				while ((read = originalStream.Read (buffer, 0, bufsize)) > 0) {
					memoryStream.Write (buffer, 0, read);
				}

				// Rewinds the buffer so the deserializer reads the message from its start.
				memoryStream.Position = 0L;

				Dump ("<<< Incoming");
			}
		}
		
		private void Dump (string header)
		{
            log.Debug(header);

			try {
				XmlDocument doc = new XmlDocument ();
				doc.LoadXml (Encoding.UTF8.GetString (memoryStream.ToArray ()));

				MemoryStream ms = new MemoryStream ();
				XmlTextWriter writer = new XmlTextWriter (ms, Encoding.UTF8);
				writer.Formatting = Formatting.Indented;
				doc.WriteTo (writer);
				writer.Flush ();
                
                log.Debug(Encoding.UTF8.GetString(ms.ToArray()));
			} catch (Exception) {
                log.Debug(Encoding.UTF8.GetString(memoryStream.ToArray()));
			}
		}
	}
}
