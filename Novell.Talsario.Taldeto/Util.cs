/*
 * Static helpers: lenient string-to-bool parsing, conversion of a DateTime to seconds or
 * milliseconds since the Unix epoch, and opening a file that may be gzip or bzip2 compressed by
 * checking its first bytes.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.BZip2;

namespace Novell.Talsario.Taldeto {
	public sealed class Util {
		private static long epochTicks = 0;
		private Util() {}
		
		static Util ()
		{
			System.DateTime unixTimeAt = new System.DateTime (1970, 1, 1, 0, 0, 0, 0);
			epochTicks = unixTimeAt.Ticks;
		}

		public static bool ToBoolean(string value)
		{
		    // Case is folded first, so "Y" and "Yes" give true. Any other word goes to
		    // Convert.ToBoolean, which accepts only true/false text and throws FormatException for
		    // input such as "1". A null value throws at ToLower.
		    value = value.ToLower();
		    if ((value == "true") || (value == "t") || (value == "yes") || (value == "y")) {
			return true;
		    }
		    else if ((value == "false") || (value == "f") || (value == "no") || (value == "n")) {
			return false;
		    }
		    else {
			return Convert.ToBoolean(value);
		    }
		}

		/// <summary>
		/// Uses local time, while CurrentTimeInMillisecs uses UtcNow; the epoch ticks carry no time
		/// zone.
		/// </summary>
		public static int DateTimeToUnixTime()
		{
		    return DateTimeToUnixTime(DateTime.Now);
		}

		public static int DateTimeToUnixTime(DateTime time) {
			// A time 90.5 s after the epoch gives 90, since the division truncates.
			return (int) ((time.Ticks - epochTicks) / TimeSpan.TicksPerSecond); 
		}

		public static long TimeInMillisecs (System.DateTime dt)
		{
			return (dt.Ticks - epochTicks) / TimeSpan.TicksPerMillisecond;
		}
		
		public static long CurrentTimeInMillisecs ()
		{
			return TimeInMillisecs (DateTime.UtcNow);
		}
		
		private static bool StreamLooksBZip2ed(FileStream stream)
		{
			long initial_position = stream.Position;

			bool looks_bzipped = false;
			
			byte [] buf = new byte [3];
			stream.Read(buf, 0, 3);

			byte [] magic_bytes = new byte [] {0x42, 0x5A, 0x68};
			
			// A stream shorter than the signature leaves zeros in buf, so it does not match.
			if (buf[0] == magic_bytes[0] && buf[1] == magic_bytes[1] && buf[2] == magic_bytes[2])
				looks_bzipped = true;

			// Need to reset when we're done.
			stream.Seek(initial_position, SeekOrigin.Begin);

			return looks_bzipped;
			
		}

		private static bool StreamLooksGZipped(FileStream stream)
		{
			long initial_position = stream.Position;

			bool looks_gzipped = false;
			
			byte [] buf = new byte [2];
			stream.Read(buf, 0, 2);

			byte [] magic_bytes = new byte [] {0x1f, 0x8b};
			
			if (buf[0] == magic_bytes[0] && buf[1] == magic_bytes[1])
				looks_gzipped = true;

			// Need to reset when we're done.
			stream.Seek(initial_position, SeekOrigin.Begin);

			return looks_gzipped;
			
		}
		
		public static Stream OpenMaybeCompressedFile (string path, FileMode mode) {
			FileStream stream = File.Open (path, mode);

			// Gzip is tested first. Each probe restores the position, so the decompressor or the
			// plain stream starts where File.Open left it. The caller owns the returned stream.
			if (StreamLooksGZipped (stream))
				return new GZipInputStream (stream);
			else if (StreamLooksBZip2ed (stream))
				return new BZip2InputStream (stream);
			else
				return stream;
		}
	}
}
