/*
 * Installs a file entry whose downloaded file is a gzip- or bzip2-compressed tar archive,
 * extracting it under the destination directory. The compression type is found from the file's
 * leading bytes and cached, and each pass over the archive reopens the prepared file through
 * OpenArchive. Install first lists the archive to validate and record every entry path and to back
 * up existing files, then extracts. Remove uses the recorded names to delete files, restore
 * backups and remove directories deepest first.
 */
using System;
using System.IO;
using System.Collections;

using Novell.Talsario.Taldeto.Public;

using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;

namespace Novell.Talsario.Taldeto
{
	[Serializable]
	public class FileEntryCompressed : FileEntry
	{
		enum CompressionType { Unknown = 0, GZ = 1, BZ2 = 2 }
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(FileEntryCompressed));
		[NonSerialized] static readonly byte[] GZMagic = { 0x1F, 0x8B };
		[NonSerialized] static readonly byte[] BZ2Magic = { 0x42, 0x5A, 0x68 };

		string[] files; // Files contained in the archive
		CompressionType compressionType;
		/// <summary>
		/// Cached sum of entry sizes; it is not serialized, so it is recomputed from the archive
		/// after deserialization.
		/// </summary>
		[NonSerialized]	ulong destSize; // extracted size of archive

		public FileEntryCompressed()
		{}

		public override ulong InstalledSize
		{
			get
			{
				if (destSize != 0)
					return destSize;

				if (preparedPath == null)
				{
					log.Info("Can not get InstalledSize before it's prepared");
					return 0;
				}

				// Listing raises ProgressMessageEvent once per archive entry, and each call adds
				// that entry's size.
				using (FileStream fs = File.OpenRead(preparedPath))
				{
					TarArchive arch = OpenArchive(fs);
					arch.ProgressMessageEvent += delegate(TarArchive a, TarEntry e, string m)
						{
							destSize += (ulong) e.Size;
						};
					arch.ListContents();
				}

				return destSize;
			}
		}

		public override void Install()
		{
			using (FileStream fs = File.OpenRead(preparedPath))
			{
				ArrayList list = new ArrayList();
				TarArchive arch = OpenArchive(fs);
				// First pass: an entry resolving outside destination throws here, before anything
				// is extracted.
				arch.ProgressMessageEvent += delegate(TarArchive a, TarEntry e, string m)
					{
						CheckEntryPath(e.Name);
						list.Add(e.Name);
						Backup(Path.Combine(destination, e.Name));
					};
				
				arch.ListContents();
				files = (string[]) list.ToArray(typeof(string));
			}

			CreateDirectories();

			// Second pass on a fresh stream, because listing consumed the first decompressing
			// stream.
			using (FileStream fs = File.OpenRead(preparedPath))
			{
				TarArchive arch = OpenArchive(fs);
				arch.ExtractContents(destination);
			}
		}

		public override void Remove()
		{
			ArrayList list = new ArrayList();

			// Files are deleted and their backups restored at once, while directories are
			// collected and handled after all files.
			foreach (string file in files)
			{
				string p = Path.Combine(destination, file);
					
				if (Directory.Exists(p))
				{
					list.Add(p);
				}
				else
				{
					if (File.Exists(p))
						File.Delete(p);

					RestoreBackup(p);
				}
			}

			/* Sort on folder depth in descending order */
			list.Sort(new DirectoryDepthComparer());

			foreach (string d in list)
				DeleteDirectories(d);

			DeleteDirectories();
		}

		class DirectoryDepthComparer : IComparer
		{
			/// <summary>
			/// Orders paths by separator count, descending: with '/' as separator, '/a/b/c' (3)
			/// against '/a' (1) gives -1, so deeper directories come before their parents.
			/// </summary>
			public int Compare(object a, object b)
			{
				int i = 0;
				int j = 0;
				char sep = Path.DirectorySeparatorChar;
				
				foreach (char c in (string) a)
				{
					if (c == sep)
						i++;
				}
    
				foreach (char c in (string) b)
				{
					if (c == sep)
						j++;
				}
    
				if (i == j)
					return 0;

				if (i > j)
					return -1;

				return 1;
			}
		}
		
		/// <summary>
		/// Resolves name against the full destination path and requires the result to be that
		/// directory or lie under it. With destination /opt/app, 'bin/x' passes and '../etc/x'
		/// resolves to /opt/etc/x and throws. The trailing separator on prefix keeps /opt/app2 from
		/// matching /opt/app.
		/// </summary>
		void CheckEntryPath(string name)
		{
			string baseDir = Path.GetFullPath(string.IsNullOrEmpty(destination) ? "." : destination);
			string full = Path.GetFullPath(Path.Combine(baseDir, name));
			string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;

			if (full != baseDir && !full.StartsWith(prefix, StringComparison.Ordinal))
				throw new ZenException("Archive entry '{0}' lies outside the destination directory", name);
		}

		/// <summary>
		/// Compares the file's first bytes with GZMagic, then BZ2Magic. The result is kept in the
		/// serialized compressionType, so later calls skip the read.
		/// </summary>
		CompressionType SniffFileType()
		{
			if (compressionType != CompressionType.Unknown)
				return compressionType;			

			byte [] buf;
			using (BinaryReader r = new BinaryReader(File.OpenRead(preparedPath)))
			{
				buf = r.ReadBytes(5);
			}

			if (buf[0] == GZMagic[0] && buf[1] == GZMagic[1])
			{
				compressionType = CompressionType.GZ;
			}
			else if (buf[0] == BZ2Magic[0] && buf[1] == BZ2Magic[1] && buf[2] == BZ2Magic[2])
			{
				compressionType = CompressionType.BZ2;
			}

			return compressionType;
		}

		TarArchive OpenArchive(FileStream fs)
		{
			CompressionType comp = SniffFileType();

			if (comp == CompressionType.Unknown)
			{
				throw new ZenException("Could not determine the compression type");
			}

			Stream str = null;

			if (comp == CompressionType.GZ)
			{
				str = new GZipInputStream(fs);
			}
			else if (comp == CompressionType.BZ2)
			{
				str = new BZip2InputStream(fs);
			}

			return TarArchive.CreateInputTarArchive(str);
		}
	}
}
