/*
 * Reads packages from RCE catalog XML and downloads their files. FromXml walks the stream and
 * creates an RCEPackage for each package element. It collects dependency lists through ParseDeps
 * and takes version data from the first update in the history element through ParseHistory.
 * Packages whose arch is incompatible with the daemon's target arch are dropped. ParseDeps reuses
 * dep objects with identical fields through a hashtable that callers may supply. Fetch starts an
 * asynchronous download through the catalog's cache, and OnDownloadFinish records the local path
 * once it succeeds.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;

using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	/// <summary> RCEPackage is a package whose metadata is read from
	/// the package XML of an RCE catalog.
	/// </summary>
	[Serializable]
	public class RCEPackage: SqlPackage
	{
		//Constructors
		public RCEPackage () {
			InDatabase = false;
		}

		public override Progress Fetch () {
			// Requires the catalog to be an RCECatalog; otherwise the as cast yields null and the
			// next line throws NullReferenceException.
			RCECatalog rceCatalog = this.catalog as RCECatalog;
			Progress prog =
				rceCatalog.Cache.DownloadAsync (WebCache.GetMergedUri (rceCatalog.FileUrl, remoteFileName));
			prog.Stopped += new ProgressUpdate (OnDownloadFinish);
			return prog;
		}

		private void OnDownloadFinish (Progress progress)
		{
			// Only a successful download updates filename and raises the change event; a failed
			// one leaves both untouched.
			if (progress.Status == ProgressStatus.Succeeded) {
				filename = (progress as DownloadProgress).Path;
				EmitFileNameChanged ();
			}
		}

		/// <summary>
		/// Rolling hash over all five fields in order: (value &lt;&lt; 5) - value equals value *
		/// 31, so each character does value = value * 31 + c. Overflow wraps around. For example,
		/// name "ab" gives 97 * 31 + 98 = 3105.
		/// </summary>
		private static int GetDepKey (string name,
				string epoch,
				string version,
				string release,
				string op)
		{
			int value = 0;
			int i, len;
			if (name != null) {
				len = name.Length;
				for (i = 0; i < len; i++) {
					// Arch is not part of the key. Two different deps can also collide, so
					// ParseDeps keys its cache by the fields themselves.
					value = (value << 5) - value + name [i];
				}
			}
			if (epoch != null) {
				len = epoch.Length;
				for (i = 0; i < len; i++) {
					value = (value << 5) - value + epoch [i];
				}
			}
			if (version != null) {
				len = version.Length;
				for (i = 0; i < len; i++) {
					value = (value << 5) - value + version [i];
				}
			}
			if (release != null) {
				len = release.Length;
				for (i = 0; i < len; i++) {
					value = (value << 5) - value + release [i];
				}
			}
			if (op != null) {
				len = op.Length;
				for (i = 0; i < len; i++) {
					value = (value << 5) - value + op [i];
				}
			}
			// Clearing the sign bit keeps the result within 0 to int.MaxValue.
			value &= 0x7fffffff;
			return value;
		}
		private static void ParseDeps (ResolvableDepCollection collection,
				Hashtable dephash,
				XmlTextReader reader,
				string dep_name)
		{
			// A self-closing list such as <requires/> has no end tag, so reading on would consume
			// the elements that follow it.
			if (reader.IsEmptyElement) {
				return;
			}
			// Reads until the end tag named dep_name. Nodes other than dep, and deps without
			// attributes, are skipped.
			while (reader.Read ()) {
				string node_name = reader.LocalName;
				if (reader.NodeType == XmlNodeType.EndElement &&
						node_name == dep_name) {
					break;
				}
				if (reader.LocalName != "dep") {
					continue;
				}
				if (!reader.HasAttributes) {
					continue;
				}
				string name = reader ["name"];
				string epoch = reader ["epoch"];
				string version = reader ["version"];
				string release = reader ["release"];
				string op = reader ["op"];

				// The NUL separator keeps name "a" with version "bc" distinct from name "ab" with
				// version "c". Null fields join as empty strings, so a missing attribute and an
				// empty one share a key.
				string key = String.Join ("\0", new string [] {name, epoch, version, release, op});

				ResolvableDep dep;
				dep = (ResolvableDep) dephash [key];
				// The cached object is reused, so identical deps are one shared instance across
				// lists and packages; changing one changes them all.
				if (dep != null) {
					collection.Add (dep);
				} else {
					dep = new ResolvableDep ();

					// Without an op attribute, the dep accepts any version.
					ResolvableOperation operation = ResolvableOperation.Any;
					if (op != null) {
						operation = ResolvableDep.OperationFromString (op);
					}

					dep.Name = name;
					if (epoch != null) {
						// A non-integer epoch makes XmlConvert throw FormatException, which ends
						// the whole FromXml call.
						dep.Epoch = XmlConvert.ToInt32 (epoch);
					} else {
						dep.Epoch = 0;
					}
					if (version != null) {
						dep.Version = version;
					}
					if (release != null) {
						dep.Release = release;
					}
					dep.Operation = operation;
					collection.Add (dep);
					dephash [key] = dep;
				}
				continue;
			}
		}
		private struct PackageUpdate {
			public string Version;
			public string Release;
			public int Epoch;
			public string FileName;
			public int FileSize;
			public string Description;
			public PackageImportance Importance;
		}
		/// <summary>
		/// Returns null for an empty history or one with no update element. Otherwise it returns
		/// the updates in document order.
		/// </summary>
		private static PackageUpdate [] ParseHistory (XmlTextReader reader, RCEPackage pkg)
		{
			if (reader.IsEmptyElement) {
				return null;
			}
			// Skips to the first <update>. Its start tag is consumed here, which is why the struct
			// is created before the main loop.
			while (reader.Read ()) {
				if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "update") {
					break;
				} else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "history") {
					return null;
				}
			}

			ArrayList list = new ArrayList ();
			PackageUpdate update;
			update = new PackageUpdate ();
			while (reader.Read ()) {
				string node_name = reader.LocalName;
				// Empty children such as <description/> are skipped and keep their default values.
				if (reader.IsEmptyElement)
					continue;
				if (reader.NodeType == XmlNodeType.Element) {
					switch (node_name) {
						case "update":
							update = new PackageUpdate ();
							break;
						case "version":
							update.Version = reader.ReadString ();
							break;
						case "release":
							update.Release = reader.ReadString ();
							break;
						case "epoch":
							update.Epoch = XmlConvert.ToInt32 (reader.ReadString ());
							break;
						case "filename":
							update.FileName = reader.ReadString ();
							break;
						case "filesize":
							update.FileSize = XmlConvert.ToInt32 (reader.ReadString ());
							break;
						case "description":
							update.Description = reader.ReadString ();
							break;
						case "importance":
							update.Importance = Package.ImportanceFromString (
									reader.ReadString ());
							break;
					}
				} else
				if (reader.NodeType == XmlNodeType.EndElement) {
					// An update is stored only when its end tag is reached, so an unclosed update
					// at the end of history is dropped.
					if (node_name == "update") {
						list.Add (update);
						update = new PackageUpdate ();
					} else if (node_name == "history") {
						break;
					}
				}
			}
			return (PackageUpdate [])list.ToArray (typeof (PackageUpdate));
		}

		public new static ResolvableCatalog FromXml (XmlTextReader reader)
		{
			// With no hashtable supplied, dep sharing applies only within this one call.
			return FromXml (reader, null, null);
		}

		public new static ResolvableCatalog FromXml (XmlTextReader reader, Catalog catalog)
		{
			return FromXml (reader, catalog, null);
		}

		//RCEPackage specific
		//Overrides SqlPackage.FromXml
		public new static ResolvableCatalog FromXml (XmlTextReader reader, Catalog catalog, Hashtable dephash)
		{
			RCEPackage pkg = null;
			PackageUpdate [] history = null;
			ArrayList list = new ArrayList ();
			ResolvableDepCollection provides = null;
			ResolvableDepCollection requires = null;
			ResolvableDepCollection conflicts = null;
			ResolvableDepCollection obsoletes = null;
			// A caller-supplied table lets several FromXml calls share dep objects.
			if (dephash == null) {
				dephash = new Hashtable ();
			}
			while (reader.Read ()) {
				string node_name = reader.LocalName;
				if (reader.NodeType == XmlNodeType.Element) {
					// Each package element resets all per-package state, so history and deps never
					// carry over from the previous package.
					if (node_name == "package") {
						pkg = new RCEPackage ();
						history = null;
						provides = new ResolvableDepCollection ();
						requires = new ResolvableDepCollection ();
						conflicts = new ResolvableDepCollection ();
						obsoletes = new ResolvableDepCollection ();
					} else if (node_name == "name") {
						pkg.name = reader.ReadString ();
					} else if (node_name == "summary") {
						pkg.summary = reader.ReadString ();
					} else if (node_name == "description") {
						pkg.description = reader.ReadString ();
					} else if (node_name == "arch") {
						pkg.arch = ArchUtility.FromString (reader.ReadString ());
					} else if (node_name == "install_only") {
						int ival = XmlConvert.ToInt32 (reader.ReadString ());
						pkg.installOnly = ival != 0;
					} else if (node_name == "history") {
						// ParseHistory reads through </history>, leaving the reader past the whole
						// element.
						history = RCEPackage.ParseHistory (reader, pkg);
					} else if (node_name == "requires") {
						RCEPackage.ParseDeps (requires, dephash, reader, "requires");
						continue;
					} else if (node_name == "conflicts") {
						RCEPackage.ParseDeps (conflicts, dephash, reader, "conflicts");
						continue;
					} else if (node_name == "obsoletes") {
						RCEPackage.ParseDeps (obsoletes, dephash, reader, "obsoletes");
						continue;
					} else if (node_name == "provides") {
						RCEPackage.ParseDeps (provides, dephash, reader, "provides");
						continue;
					}
				} else if (reader.NodeType == XmlNodeType.EndElement) {
					// A negative compatibility result skips the package, and the deps and history
					// parsed for it are discarded.
					if (node_name == "package") {
						// Continue if Arch not compatible
						if ((ArchUtility.GetCompatability
								(DaemonProperties.Target.Arch,
								 pkg.Arch)) < 0)
							continue;
						/* End of package */
						pkg.provides = provides.ToArray ();
						pkg.requires = requires.ToArray ();
						pkg.conflicts = conflicts.ToArray ();
						pkg.obsoletes = obsoletes.ToArray ();

						// The first update in the history supplies the version and download
						// fields; any later updates are ignored here. Without a history, these
						// fields keep their defaults.
						if (history != null && history.Length > 0) {
							PackageUpdate upd = history [0];
							pkg.version = upd.Version;
							pkg.release = upd.Release;
							pkg.epoch = upd.Epoch;
							pkg.importance = upd.Importance;
							pkg.remoteFileName = upd.FileName;
							pkg.fileSize = upd.FileSize;
						}

						pkg.FixupName ();
						pkg.catalog = catalog;
						list.Add (pkg);

					} else if (node_name == "packages") {
						// Parsing stops at </packages>; without that tag, it runs to the end of
						// the stream.
						break;
					}
				}
			} // while (reader.Read ())

			Package [] packages = (Package[]) list.ToArray (typeof (Package));
			return new ResolvableCatalog (packages);
		}
	}
}
