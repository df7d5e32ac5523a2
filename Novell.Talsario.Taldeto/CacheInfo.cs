/*
 * Tracks one cached download as a pair of files: the content file, written through a single lazily
 * opened stream, and an info file holding the headers, compression flag, expected length and
 * download time. Save stamps the time, writes the object with BinaryFormatter through
 * GetObjectData and closes the content stream. Restore reads it back through the serialization
 * constructor, using a binder that admits only four types. Completeness compares the expected
 * length with the open stream's length or the file's size, and Delete and Dispose both close the
 * stream first.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {

        // A class to represent information about a cached content file.
        // We need (must have) the headers, the date and time of the download,
        // maybe some other per-file-type stuff, plus the actual file
        [Serializable]
        class CacheInfo : IDisposable, ISerializable {
                WebHeaderCollection headers;
                FileInfo contentFile;
                string contentFilePath;
                string infoFile;
                DateTime downloadDate;
                bool compressed;
                /// <summary>
                /// -1 means the length is unknown; it equals ActualLength's value for a missing
                /// file, but IsComplete still fails then because it demands a positive length.
                /// </summary>
                long expectedLength = -1;

                /// <summary>
                /// Shared by GetContentStream, ActualLength and Close; null whenever no write is in
                /// progress.
                /// </summary>
                FileStream contentStream;

                public CacheInfo (string contentFile, string infoFile)
                {
                        this.contentFilePath = contentFile;
                        this.contentFile = new FileInfo (contentFilePath);
                        this.infoFile = infoFile;
                }

                /// <summary>
                /// Reached only through BinaryFormatter deserialization; the keys read here must
                /// match those written by GetObjectData, and only version 1 is accepted.
                /// </summary>
                public CacheInfo (SerializationInfo info, StreamingContext context)
                {
                        int version = info.GetInt32 ("cache-storage-version");
                        if (version != 1) {
				throw new ZenException(GettextCatalog.GetString("Unknown cache storage version '{0}'"), new object [] { 1 });
                        }

                        this.compressed = info.GetBoolean ("compressed");
                        this.expectedLength = info.GetInt64 ("expectedLength");
                        this.headers = (WebHeaderCollection)
                                info.GetValue ("headers", typeof (WebHeaderCollection));
                        this.contentFilePath = info.GetString ("contentFile");
                        // The FileInfo itself is not serialized; it is rebuilt from the stored
                        // path.
                        this.contentFile = new FileInfo (contentFilePath);
                        this.infoFile = info.GetString ("infoFile");
                        this.downloadDate = (DateTime) info.GetValue ("downloadDate", typeof (DateTime));
                }

                public bool IsCompressed {
                        get { return compressed; }
                        set { compressed = value; }
                }

                public long ExpectedLength {
                        get { return expectedLength; }
                        set { expectedLength = value; }
                }

                public long ActualLength {
                        get {
                                // While writing, the open stream's length is current, whereas a
                                // FileInfo may report the size it cached earlier.
                                if (contentStream != null)
                                        return contentStream.Length;
                                return contentFile.Exists ? contentFile.Length : -1;
                        }
                }

                public bool IsComplete {
                        // Expected 1000 with 1000 bytes written is complete; an unknown expected
                        // length of -1 against a missing file, also -1, is not, because of the
                        // positive check.
                        get { return ExpectedLength == ActualLength && ActualLength > 0; }
                }

                public WebHeaderCollection Headers {
                        get { return headers; }
                        set { headers = value; }
                }

                public DateTime DownloadDate {
                        get { return downloadDate; }
                }

                public string ContentFilePath {
                        get { return contentFilePath; }
                }

                // Save the info to the file.   This also sets the cache date to now.
                public void Save ()
                {
                        // Set before serializing, so the stored download date is the time of this
                        // save.
                        downloadDate = DateTime.Now;

                        FileStream stream = File.Open (infoFile, FileMode.Create);
                        BinaryFormatter formatter = new BinaryFormatter ();

                        formatter.Serialize (stream, this);
                        stream.Close ();

                        // Closing here ends the content write; a later GetContentStream opens a
                        // new stream.
                        Close ();
                }

                public void Close ()
                {
                        if (contentStream != null) {
                                contentStream.Close ();
                                contentStream = null;
                        }
                }
                
                public void GetObjectData (SerializationInfo info, StreamingContext context)
                {
                        // The version key lets the serialization constructor reject info files
                        // written in another layout.
                        info.AddValue ("cache-storage-version", 1);
                        info.AddValue ("compressed", compressed);
                        info.AddValue ("expectedLength", expectedLength);
                        info.AddValue ("headers", headers);
                        info.AddValue ("contentFile", contentFilePath);
                        info.AddValue ("infoFile", infoFile);
                        info.AddValue ("downloadDate", downloadDate);
                }

                public void Dispose ()
                {
                        Close ();
                }

                public void Delete ()
                {
                        // The stream is closed first so the content file is not held open while it
                        // is deleted.
                        Close ();
                        File.Delete (infoFile);
                        contentFile.Delete ();
                }

                // Create a new CacheInfo object from infoFile
                public static CacheInfo Restore (string infoFile)
                {
                        CacheInfo result;
                        using (FileStream stream = File.Open (infoFile, FileMode.Open)) {
                                BinaryFormatter formatter = new BinaryFormatter ();
                                // The binder limits deserialization to the types an info file is
                                // expected to hold; any other type name aborts the restore with a
                                // SerializationException.
                                formatter.Binder = new RestoreBinder ();
                                result = (CacheInfo) formatter.Deserialize (stream);
                        }
                        return result;
                }

                public FileStream GetContentStream (bool append)
                {
                        // Returns the already open stream whatever append is, so the first
                        // caller's mode holds until Close.
                        if (contentStream != null)
                                return contentStream;
                        FileMode mode;
                        // Append continues a partial download; if the file is missing or append is
                        // false, the file is created or truncated.
                        if (contentFile.Exists && append) 
                                mode = FileMode.Append;
                        else
                                mode = FileMode.Create;
                        contentStream = contentFile.Open (mode, FileAccess.Write);
                        return contentStream;
                }

                // Only the types an info file holds may be read back
                sealed class RestoreBinder : SerializationBinder {
                        static readonly Type [] allowed = {
                                typeof (CacheInfo), typeof (WebHeaderCollection),
                                typeof (DateTime), typeof (string)
                        };

                        public override Type BindToType (string assemblyName, string typeName)
                        {
                                // Matching is by full type name only; the assembly name passed in
                                // is ignored.
                                foreach (Type type in allowed) {
                                        if (type.FullName == typeName)
                                                return type;
                                }
                                throw new SerializationException (String.Format ("Unexpected type '{0}' in cache info", typeName));
                        }
                }
        }
}
