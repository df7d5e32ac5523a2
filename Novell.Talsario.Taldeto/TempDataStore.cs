/*
 * Stores strings and binary-serialized objects in one scratch file, addressed by byte offset. The
 * file is truncated when the type initializes. Each record is a 4-byte length in machine byte
 * order followed by that many bytes. New records are appended at the end of the file, and their
 * offset serves as the id. All file access locks the shared stream, because every read or write
 * first moves its position.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using log4net;

namespace Novell.Talsario.Taldeto
{
	public class TempDataStore
	{
		private static FileStream stream = null;
		private static byte[] lenbuf;

		static TempDataStore ()
		{
			// Shared by every GetValue, which reads into it only under the stream lock.
			lenbuf = new byte[4];

			string path = Path.Combine ("/var/cache/taldeto", "temporary-data");
			stream = new FileStream (path, FileMode.Create);
		}

		// If the given string is stored in our temporary file, then return it.
		// If not, return null.
		public static string GetString (int id)
		{
			if (id < 0)
				return null;
			
			return Encoding.UTF8.GetString (GetValue (id));
		}

		public static int SetString (string value)
		{
			lock (stream) {
				// On an empty file, "abc" gets id 0 and takes 4 + 3 bytes, so the next record gets
				// id 7.
				int offset = (int) stream.Length;
				byte[] buf = Encoding.UTF8.GetBytes (value);
				SetValue (offset, buf, buf.Length);
				return offset;
			}
		}
		
		public static object GetObject (int id)
		{
			using (MemoryStream memStream = new MemoryStream (GetValue (id)))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				return formatter.Deserialize(memStream);
			}
		}
		
		public static int SetObject (object value)
		{
			using (MemoryStream memStream = new MemoryStream ())
			{
				BinaryFormatter formatter = new BinaryFormatter ();
				formatter.Serialize (memStream, value);
				memStream.Flush ();
				
				lock (stream) {
					int offset = (int) stream.Length;
					// GetBuffer can be longer than the serialized data, so only Length bytes are
					// written.
					SetValue (offset, memStream.GetBuffer (), (int) memStream.Length);
					return offset;
				}
			}
		}

		public static void SetString (int id, string value)
		{
			// Negative ids are ignored, matching how GetString treats them.
			if (id < 0)
				return;

			byte [] buf = Encoding.UTF8.GetBytes (value);
			SetValue (id, buf, buf.Length);
		}

		private static byte[] GetValue(int offset) {
			lock (stream) {
				stream.Position = offset;
				stream.Read(lenbuf, 0, 4);
				int len = BitConverter.ToInt32(lenbuf, 0);
				byte[] b = new byte[len];
				stream.Read(b, 0, len);
				
				return b;
			}
		}

		private static void SetValue(int offset, byte[] bytes, int len)
		{
			lock (stream) {
				stream.Position = offset;
				stream.Write(BitConverter.GetBytes(len), 0, 4);
				stream.Write(bytes, 0, len);
			}
		}
	}
}
