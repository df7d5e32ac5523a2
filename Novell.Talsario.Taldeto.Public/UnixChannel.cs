/*
 * Carries remoting calls over a Unix domain socket, as a client and, when given a path, also as a
 * server. On the client side, the formatter chain ends in TransportSink, which opens one
 * connection per call, sends the request with Write and reads the answer with Read. On the server
 * side, a background thread accepts connections and hands each one to a pool thread. That thread
 * reads the request, stamps the peer's uid into the headers and runs the request through the
 * server sink chain. Write and Read share one framing, so both must change together.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;

using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// A remoting channel over a Unix socket. With a "path" property it also listens there. The
	/// server hands the user id of the socket's peer to its sinks as the transport header
	/// PeerUidHeader, so they know who calls. One connection carries one call: the transport
	/// headers, then the message, each way.
	/// URLs look like unix:///var/run/some.socket?/ObjectUri.
	/// </summary>
	public class UnixChannel : IChannelSender, IChannelReceiver
	{
		public const string PeerUidHeader = "__PeerUid";
		const string Prefix = "unix://";

		string path;
		IClientChannelSinkProvider clientProvider;
		IServerChannelSink serverSink;
		ChannelDataStore channelData;
		UnixListener listener;
		Thread listenerThread;

		public UnixChannel (IDictionary props, IClientChannelSinkProvider clientSinkProvider,
				    IServerChannelSinkProvider serverSinkProvider)
		{
			// Binary formatting is the default; TransportSinkProvider is appended after whatever
			// chain is given, so every client call ends at the socket.
			clientProvider = clientSinkProvider != null ? clientSinkProvider : new BinaryClientFormatterSinkProvider ();
			IClientChannelSinkProvider last = clientProvider;
			while (last.Next != null)
				last = last.Next;
			last.Next = new TransportSinkProvider ();

			// Without a path the channel only sends: no channel data, server sinks or listener are
			// made.
			path = props != null ? props ["path"] as string : null;
			if (path == null)
				return;

			channelData = new ChannelDataStore (new string [] { Prefix + path });
			if (serverSinkProvider == null)
				serverSinkProvider = new BinaryServerFormatterSinkProvider ();
			serverSink = ChannelServices.CreateServerChannelSinkChain (serverSinkProvider, this);
			StartListening (null);
		}

		public string ChannelName {
			get { return "unix"; }
		}

		public int ChannelPriority {
			get { return 1; }
		}

		public object ChannelData {
			get { return channelData; }
		}

		public string Parse (string url, out string objectURI)
		{
			objectURI = null;
			if (url == null || !url.StartsWith (Prefix))
				return null;

			int q = url.IndexOf ('?');
			if (q < 0)
				return url;

			objectURI = url.Substring (q + 1);
			return url.Substring (0, q);
		}

		public IMessageSink CreateMessageSink (string url, object remoteChannelData, out string objectURI)
		{
			objectURI = null;
			if (url == null) {
				IChannelDataStore data = remoteChannelData as IChannelDataStore;
				if (data == null)
					return null;
				// Takes the first of the remote channel's URIs that has this channel's prefix;
				// when none has it, url stays null, Parse below rejects it and a null sink tells
				// remoting this channel cannot reach that object.
				foreach (string uri in data.ChannelUris) {
					if (uri.StartsWith (Prefix)) {
						url = uri;
						break;
					}
				}
			}

			if (Parse (url, out objectURI) == null)
				return null;

			return (IMessageSink) clientProvider.CreateSink (this, url, remoteChannelData);
		}

		public string [] GetUrlsForUri (string objectURI)
		{
			if (path == null)
				return new string [0];
			if (!objectURI.StartsWith ("/"))
				objectURI = "/" + objectURI;
			return new string [] { Prefix + path + "?" + objectURI };
		}

		public void StartListening (object data)
		{
			// A second call while listening, or any call on a send-only channel, does nothing.
			if (path == null || listener != null)
				return;

			listener = new UnixListener (path);
			listener.Start ();
			// Read and write for every user, so any local user can connect; the sinks learn who
			// connected from PeerUidHeader.
			Syscall.chmod (path, FilePermissions.DEFFILEMODE);

			listenerThread = new Thread (new ThreadStart (Listen));
			listenerThread.IsBackground = true;
			listenerThread.Start ();
		}

		public void StopListening (object data)
		{
			if (listener == null)
				return;

			listener.Stop ();
			listener = null;
		}

		void Listen ()
		{
			UnixListener l = listener;
			// Runs until StopListening clears or replaces the field; a failed accept is retried
			// rather than ending the loop.
			while (listener == l) {
				UnixClient client;
				try {
					client = l.AcceptUnixClient ();
				} catch (Exception) {
					continue;
				}

				ThreadPool.QueueUserWorkItem (new WaitCallback (Serve), client);
			}
		}

		void Serve (object o)
		{
			UnixClient client = (UnixClient) o;
			try {
				using (Stream stream = client.GetStream ()) {
					ITransportHeaders headers;
					Stream body;
					Read (stream, out headers, out body);
					// Set after Read, so a header of this name that arrived in the request is
					// replaced by the socket's own value.
					headers [PeerUidHeader] = GetPeerUid (client).ToString ();

					ServerChannelSinkStack stack = new ServerChannelSinkStack ();
					IMessage response;
					ITransportHeaders responseHeaders;
					Stream responseStream;
					ServerProcessing result = serverSink.ProcessMessage (stack, null, headers, body,
						out response, out responseHeaders, out responseStream);

					// A one-way call gets an empty answer.
					Write (stream, responseHeaders, result == ServerProcessing.Complete ? responseStream : null);
				}
			} catch (EndOfStreamException) {
				// A client that only checked the socket is there.
			} catch (Exception e) {
				Console.Error.WriteLine ("Remoting connection failed: " + e.Message);
			} finally {
				client.Close ();
			}
		}

		// UnixClient.PeerCredential fails on Mono 6.8, so the peer's ucred is read directly.
		public static int GetPeerUid (UnixClient client)
		{
			// Room for Linux's struct ucred, three 4-byte fields pid, uid and gid; the uid is the
			// int at offset 4.
			byte [] cred = new byte [12];
			long length = cred.Length;
			if (Syscall.getsockopt ((int) client.Client.Handle, UnixSocketProtocol.SOL_SOCKET,
						UnixSocketOptionName.SO_PEERCRED, cred, ref length) != 0)
				throw new IOException ("Unable to identify the caller");
			return BitConverter.ToInt32 (cred, 4);
		}

		static void Write (Stream stream, ITransportHeaders headers, Stream body)
		{
			BinaryWriter writer = new BinaryWriter (stream);
			ArrayList names = new ArrayList ();
			// Headers with a null value are left out, and the count written covers only those
			// kept, so Read's loop matches it.
			if (headers != null) {
				foreach (DictionaryEntry e in headers) {
					if (e.Value != null)
						names.Add (e);
				}
			}

			// Frame: an int count, then each name and value as length-prefixed strings, then an
			// int length and that many body bytes; two headers and a 10-byte body give count 2 and
			// length 10.
			writer.Write (names.Count);
			foreach (DictionaryEntry e in names) {
				writer.Write (e.Key.ToString ());
				writer.Write (e.Value.ToString ());
			}

			// The body is copied to memory to learn its length before writing it; a seekable body
			// is rewound first, so a stream already read is still sent whole.
			MemoryStream copy = new MemoryStream ();
			if (body != null) {
				if (body.CanSeek)
					body.Position = 0;
				body.CopyTo (copy);
			}
			writer.Write ((int) copy.Length);
			writer.Write (copy.GetBuffer (), 0, (int) copy.Length);
			writer.Flush ();
		}

		static void Read (Stream stream, out ITransportHeaders headers, out Stream body)
		{
			BinaryReader reader = new BinaryReader (stream);
			headers = new TransportHeaders ();
			// A connection closed before any data makes this throw EndOfStreamException, which
			// Serve passes over quietly.
			int count = reader.ReadInt32 ();
			for (int i = 0; i < count; i++) {
				string name = reader.ReadString ();
				headers [name] = reader.ReadString ();
			}

			int length = reader.ReadInt32 ();
			byte [] data = reader.ReadBytes (length);
			// ReadBytes returns fewer bytes when the stream ends early, and that case is caught
			// here.
			if (data.Length != length)
				throw new IOException ("Connection closed before the end of the message");
			body = new MemoryStream (data, false);
		}

		class TransportSinkProvider : IClientChannelSinkProvider
		{
			public IClientChannelSinkProvider Next {
				// Always null, and the setter ignores its value, so this provider stays last in
				// the chain.
				get { return null; }
				set { }
			}

			public IClientChannelSink CreateSink (IChannelSender channel, string url, object remoteChannelData)
			{
				string objectUri;
				return new TransportSink (((UnixChannel) channel).Parse (url, out objectUri).Substring (Prefix.Length));
			}
		}

		class TransportSink : IClientChannelSink
		{
			string socket;

			public TransportSink (string socket)
			{
				this.socket = socket;
			}

			public IClientChannelSink NextChannelSink {
				get { return null; }
			}

			public IDictionary Properties {
				get { return null; }
			}

			public void ProcessMessage (IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
						    out ITransportHeaders responseHeaders, out Stream responseStream)
			{
				// One connection per call: the whole request is written before the response is
				// read, and disposing the client closes the connection.
				using (UnixClient client = new UnixClient (socket)) {
					Stream stream = client.GetStream ();
					Write (stream, requestHeaders, requestStream);
					Read (stream, out responseHeaders, out responseStream);
				}
			}

			public void AsyncProcessRequest (IClientChannelSinkStack sinkStack, IMessage msg,
							 ITransportHeaders headers, Stream stream)
			{
				ITransportHeaders responseHeaders;
				Stream responseStream;
				// Done synchronously on the calling thread; the response is then passed up the
				// sink stack.
				ProcessMessage (msg, headers, stream, out responseHeaders, out responseStream);
				if (sinkStack != null)
					sinkStack.AsyncProcessResponse (responseHeaders, responseStream);
			}

			public void AsyncProcessResponse (IClientResponseChannelSinkStack sinkStack, object state,
							  ITransportHeaders headers, Stream stream)
			{
				throw new NotSupportedException ();
			}

			public Stream GetRequestStream (IMessage msg, ITransportHeaders headers)
			{
				return null;
			}
		}
	}
}
