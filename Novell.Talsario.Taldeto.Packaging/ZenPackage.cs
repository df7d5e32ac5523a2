/*
 * Represents a package read from an XML package list. FromXml walks the stream, fills one
 * ZenPackage per package element, and returns them all as a catalog. Each package tracks the
 * bundles it belongs to and fetches its file through a bundle, reusing a local file that already
 * exists. Serialization carries only name, epoch, version, release, arch and the freshen flag,
 * while Clone copies every field and takes a shallow copy of the bundle list.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using System.IO;
using System.Xml;

namespace Novell.Talsario.Taldeto.Packaging {

	[Serializable]
	public class ZenPackage : Package, ICloneable, ISerializable {
		
		public ZenPackage ()
		{ }

		/// <summary>
		/// Restores only the fields GetObjectData stores; bundles starts as an empty list, and the
		/// dependency arrays are not set here.
		/// </summary>
		public ZenPackage (SerializationInfo info, StreamingContext context)
		{
			name = info.GetString ("name");
			epoch = info.GetInt32 ("epoch");
			version = info.GetString ("version"); 
			release = info.GetString ("release");
			arch = (Arch) info.GetValue ("arch", typeof (Arch));
			freshen = info.GetBoolean ("freshen");
		}

		private bool freshen;
		private string remoteFileName;
		private string bundleId;

		private ArrayList bundles = new ArrayList ();

		/// <summary>
		/// A new array is built on each read, so changing it does not change the package.
		/// </summary>
		public Bundle [] Bundles {
			get { return (Bundle []) bundles.ToArray (typeof (Bundle)); }
		}

		public bool IsFreshen {
			get { return freshen; }
			set { freshen = value; }
		}

		public string BundleId {
			get { return bundleId; }
		}

		public void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			info.AddValue ("name", name);
			info.AddValue ("epoch", epoch);
			info.AddValue ("version", version);
			info.AddValue ("release", release);
			info.AddValue ("arch", arch);
			info.AddValue ("freshen", freshen);
		}

		public void AddBundle (Bundle bundle)
		{
			// A bundle already in the list, by Equals, is not added again.
			if (! bundles.Contains (bundle))
				bundles.Add (bundle);
		}

		public void RemoveBundle (Bundle bundle)
		{
			bundles.Remove (bundle);
		}

		public override Progress Fetch ()
		{
			// At least one bundle must have been added, and the first one must be a PackageBundle.
			return Fetch ((PackageBundle)bundles[0]);
		}

		/// <summary>
		/// If filename already names an existing file, returns a progress that is already finished
		/// and downloads nothing. Otherwise it asks the bundle for remoteFileName and records the
		/// local path once that download succeeds.
		/// </summary>
		public Progress Fetch (PackageBundle bundle)
		{
			if (filename != null && File.Exists (filename)) {
				Progress prog = new Progress ("Fetching Package");
				prog.Finish ();
				return prog;
			}

			Progress p = bundle.FetchFile (remoteFileName);
			p.Stopped += new ProgressUpdate (OnFetchStopped);
			return p;
		}

		void OnFetchStopped (Progress progress)
		{
			if (progress.Status == ProgressStatus.Succeeded) {
				filename = (progress as DownloadProgress).Path;
				EmitFileNameChanged ();
			}
		}

		public object Clone ()
		{
			ZenPackage zp = new ZenPackage ();
			zp.id = id;
			zp.bundleId = bundleId;
			zp.installed = installed;
			zp.name = name;
			zp.epoch = epoch;
			zp.version = version;
			zp.release = release;
			zp.arch = arch;
			zp.summary = summary;
			zp.vendor = vendor;
			zp.filename = filename;
			zp.remoteFileName = remoteFileName;
			zp.installedSize = installedSize;
			zp.description = description;
			zp.installOnly = installOnly;
			zp.importance = importance;
			zp.catalog = catalog;
			// Dependency arrays are shared with the clone, not copied, while the bundle list is a
			// new ArrayList holding the same bundles.
			zp.requires = requires;
			zp.provides = provides;
			zp.conflicts = conflicts;
			zp.obsoletes = obsoletes;
			zp.bundles = (ArrayList) bundles.Clone ();
			zp.freshen = freshen;
			return zp;		
		}

		/// <summary>
		/// Child elements update the most recently started package, so fields are read only inside
		/// a package element. On a package end tag, missing dependency arrays become empty, the
		/// name is fixed up and the package is collected. Reading stops at the end of packages or
		/// at the end of the stream.
		/// </summary>
		public static ResolvableCatalog FromXml (XmlTextReader reader)
		{
			ZenPackage package = null;
			ArrayList packages = new ArrayList ();

			while (reader.Read ()) {
				string name = reader.LocalName;
				if (reader.NodeType == XmlNodeType.Element) {
					if (name == "package") {
						package = new ZenPackage ();
						package.bundleId = reader ["id"];
					} else if (name == "name") {
						package.name = reader.ReadString ();
					} else if (name == "epoch") {
						package.epoch = int.Parse (reader.ReadString ());
					} else if (name == "version") {
						package.version = String.Intern (reader.ReadString ());
					} else if (name == "release") {
						package.release = String.Intern (reader.ReadString ());
					} else if (name == "summary") {
						package.summary = reader.ReadString ();
					} else if (name == "description") {
						package.description = reader.ReadString ();
					} else if (name == "arch") {
						package.arch = ArchUtility.FromString (reader.ReadString ());
					} else if (name == "requires") {
						ParseDeps (out package.requires, reader, "requires");
					} else if (name == "conflicts") {
						ParseDeps (out package.conflicts, reader, "conflicts");
					} else if (name == "obsoletes") {
						ParseDeps (out package.obsoletes, reader, "obsoletes");
					} else if (name == "provides") {
						// Several provides elements in one package are appended to each other,
						// while requires, conflicts and obsoletes keep only the last element
						// parsed.
						ResolvableDep [] provides = null;
						ParseDeps (out provides, reader, "provides");

						ArrayList merged = new ArrayList ();
						if (package.provides != null)
							merged.AddRange (package.provides);

						merged.AddRange (provides);
						package.provides = (ResolvableDep []) merged.ToArray(typeof (ResolvableDep));
					} else if (name == "filename") {
						package.remoteFileName = reader.ReadString ();
					}

				} else if (reader.NodeType == XmlNodeType.EndElement) {
					if (name == "package") {
						if (package.requires == null)
							package.requires = new ResolvableDep [0];

						if (package.conflicts == null)
							package.conflicts = new ResolvableDep [0];

						if (package.obsoletes == null)
							package.obsoletes = new ResolvableDep [0];

						if (package.provides == null)
							package.provides = new ResolvableDep [0];

						package.FixupName ();
						packages.Add (package);
					} else if (name == "packages") {
						break;
					}
				}
			}

			return new ResolvableCatalog ((Package[]) packages.ToArray (typeof (Package)));
		}

		/// <summary>
		/// Collects dep elements up to the end tag named dep_name, and an empty element gives an
		/// empty array. op defaults to Any and epoch to 0, while version and release are assigned
		/// only when present.
		/// </summary>
		private static void ParseDeps (out ResolvableDep [] list,
					       XmlTextReader reader,
					       string dep_name)
		{
			if (reader.IsEmptyElement) {
				list = new ResolvableDep [0];
				return;
			}

			ResolvableDepCollection deps = new ResolvableDepCollection ();
			while (reader.Read ()) {
				string name = reader.LocalName;

				if (reader.NodeType == XmlNodeType.EndElement
				    && name == dep_name) {
					break;
				}

				if (reader.LocalName != "dep")
					continue;

				if (! reader.HasAttributes)
					continue;

				string attr;
				ResolvableOperation relation = ResolvableOperation.Any;
				attr = reader ["op"];
				if (attr != null)
					relation = ResolvableDep.OperationFromString (attr);

				bool epoch_set = false;
				int epoch = 0;
				attr = reader ["epoch"];
				if (attr != null) {
					epoch = XmlConvert.ToInt32 (attr);
					epoch_set = true;
				}
				
				ResolvableDep p = new ResolvableDep ();
				// Names, versions and releases are interned, so strings repeated across packages
				// share one instance.
				p.Name = String.Intern (reader ["name"]);
				if (epoch_set)
					p.Epoch = epoch;
				else
					p.Epoch = 0;
				
				if (reader ["version"] != null)
					p.Version = String.Intern (reader ["version"]);
				
				if (reader ["release"] != null)
					p.Release = String.Intern (reader ["release"]);
				
				p.Operation = relation;
				
				deps.Add (p);
			}

			list = deps.ToArray (); 
		}
	}
}
