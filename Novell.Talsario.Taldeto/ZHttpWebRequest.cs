/*
 * Wraps HttpWebRequest so requests ask for gzip or deflate and synchronous responses come back
 * decompressed. ZHttpWebRequestCreator implements IWebRequestCreate, so it can be registered for a
 * URI prefix; each request it makes builds an inner HttpWebRequest and forwards most properties to
 * it. GetResponse wraps the inner response in ZHttpWebResponse, whose GetResponseStream picks a
 * SharpZipLib decoder from Content-Encoding. The asynchronous Begin/End methods forward straight
 * to the inner request, so their responses are neither wrapped nor decoded.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Novell.Talsario.Taldeto
{
	internal class ZHttpWebRequestCreator : IWebRequestCreate
	{
		public ZHttpWebRequestCreator()
		{
		}

		public WebRequest Create(Uri uri)
		{
			return new ZHttpWebRequest (uri);
		}
	}

	internal class ZHttpWebRequest : WebRequest
	{
		private HttpWebRequest request;
		private Uri uri;

		public ZHttpWebRequest (Uri uri)
		{
			// The inner request is built from the absolute URI minus its first character, while
			// RequestUri and ResponseUri still report the URI as given.
			string ustring = uri.AbsoluteUri.Substring (1);
			this.uri = uri;
			request = (HttpWebRequest) WebRequest.Create (ustring);
			// Every request advertises both encodings, and GetResponseStream has a decoder for
			// each.
			request.Headers.Add ("Accept-Encoding", "gzip, deflate");
		}

		public override string ConnectionGroupName {
			get { return request.ConnectionGroupName; }
			set { request.ConnectionGroupName = value; }
		}

		public override long ContentLength {
			get { return request.ContentLength; }
			set { request.ContentLength = value; }
		}

		public override string ContentType {
			get { return request.ContentType; }
			set { request.ContentType = value; }
		}

		public override ICredentials Credentials {
			get { return request.Credentials; }
			set { request.Credentials = value; }
		}

		public override WebHeaderCollection Headers {
			get { return request.Headers; }
			set { request.Headers = value; }
		}

		public override string Method {
			get { return request.Method; }
			set { request.Method = value; }
		}

		public override bool PreAuthenticate {
			get { return request.PreAuthenticate; }
			set { request.PreAuthenticate = value; }
		}

		public override IWebProxy Proxy {
			get { return request.Proxy; }
			set { request.Proxy = value; }
		}

		public override Uri RequestUri {
			get { return uri; }
		}

		public override int Timeout {
			get { return request.Timeout; }
			set { request.Timeout = value; }
		}

		public override WebResponse GetResponse()
		{
			// The inner request is sent here, synchronously, when the response object is
			// constructed.
			return new ZHttpWebResponse (request, uri);
		}

		public override void Abort()
		{
			request.Abort ();
		}

		public override IAsyncResult BeginGetRequestStream(
				AsyncCallback cb, object state)
		{
			return request.BeginGetRequestStream (cb, state);
		}

		public override IAsyncResult BeginGetResponse(
				AsyncCallback cb, object state)
		{
			return request.BeginGetResponse (cb, state);
		}
		public override Stream EndGetRequestStream(IAsyncResult result)
		{
			return request.EndGetRequestStream (result);
		}

		public override WebResponse EndGetResponse(IAsyncResult result)
		{
			return request.EndGetResponse (result);
		}

		public override Stream GetRequestStream()
		{
			return request.GetRequestStream ();
		}
	}

	internal class ZHttpWebResponse : WebResponse
	{
		private static log4net.ILog log = log4net.LogManager.GetLogger(
				typeof(ZHttpWebResponse));
		private HttpWebResponse response;

		private Uri uri;

		public ZHttpWebResponse (WebRequest request, Uri uri)
		{
			this.uri = uri;
			response = (HttpWebResponse) request.GetResponse ();
		}

		public override Uri ResponseUri {
			get { return uri; }
		}

		public override WebHeaderCollection Headers {
			get { return response.Headers; }
		}

		/// <summary>
		/// Always -1 (unknown), even when the server sends a length; with gzip or deflate the
		/// stream read back differs in length from the body sent.
		/// </summary>
		public override long ContentLength {
			get { return -1; }
		}

		public override string ContentType {
			get { return response.ContentType; }
			set { response.ContentType = value; }
		}

		public override Stream GetResponseStream ()
		{
			log.Info ("Response Content-Encoding: " + response.ContentEncoding);
			// Content-Encoding is compared exactly, so only the lower-case values "gzip" and
			// "deflate" select a decoder; any other value returns the raw stream.
			if (response.ContentEncoding == "gzip") {
				return new ICSharpCode.SharpZipLib.GZip.GZipInputStream (response.GetResponseStream ());
			}
			if (response.ContentEncoding == "deflate") {
				return new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream (response.GetResponseStream ());
			}
			return response.GetResponseStream ();
		}

		public override void Close()
		{
			response.Close ();
		}
	}
}
