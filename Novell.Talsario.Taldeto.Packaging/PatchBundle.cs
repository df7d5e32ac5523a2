/*
 * Downloads a patch file, its scripts and its packages, lays them out in the update folders for
 * the target's products, and then applies the patch by running /usr/bin/online_update. Prepare
 * starts the downloads. PrepareFinished is hooked to the combined progress; it copies the files
 * through CreateYOUFiles and then marks the bundle prepared. Install runs online_update twice:
 * once to apply the patch, and once with -I to list what is still pending, which
 * HandlePatchVerifyOutput reads to decide the result. The patch name, file name, product name and
 * script list come from SetPayload and are kept through serialization; the cache is rebuilt on
 * construction, and the product is looked up again from its name.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Diagnostics;
using Mono.Unix;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging;
using System.Xml;
using log4net;

namespace Novell.Talsario.Taldeto.Packaging
{

	[Serializable()]
	public class PatchBundle : PackageBundle
	{

		private string patchName;
		private string patchFileName;
		private string productName;
		/// <summary>
		/// Not written by GetObjectData; SetPayload or CreateYOUFiles resolves it from productName
		/// against the target's products.
		/// </summary>
		private SUSEProduct product;
		/// <summary>
		/// Prescript and postscript sources in payload order; Prepare downloads each one through
		/// cache.
		/// </summary>
		private ArrayList scripts;
		/// <summary>
		/// Logged in with the device id and secret from PreferenceManager; both constructors build
		/// a new one instead of restoring it.
		/// </summary>
		private WebCache cache;

		private static readonly ILog log = LogManager.GetLogger(typeof(PatchBundle));
		/// <summary>
		/// Default root for the update folders; GetYastBases places product roots under it.
		/// </summary>
		private static readonly string PatchBase = "/var/lib/YaST2/you/mnt";

		public PatchBundle()
			: base()
		{
			cache = new WebCache();
			cache.User = PreferenceManager.GetDeviceID();
			cache.Password = PreferenceManager.GetSecret();
			scripts = new ArrayList();
		}

		/// <summary>
		/// The patch's name, file, product and scripts are restored, and a new cache is made.
		/// Bundles stored before these were kept have none of them.
		/// </summary>
		public PatchBundle(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			cache = new WebCache();
			cache.User = PreferenceManager.GetDeviceID();
			cache.Password = PreferenceManager.GetSecret();
			scripts = new ArrayList();
			// The entries are read in order, so a missing one stops the rest: values read before
			// it stay, and later fields keep their defaults, with scripts left as the empty list.
			try {
				patchName = info.GetString("patch-name");
				patchFileName = info.GetString("patch-file-name");
				productName = info.GetString("product-name");
				scripts = (ArrayList) info.GetValue("patch-scripts", typeof(ArrayList));
			} catch (SerializationException) {
			}
		}

		// Bundle Methods

		public override Progress Prepare(BundleTransactionFlags flags)
		{
			// An unset target falls back to DaemonProperties.Target before anything is fetched.
			if (this.target.Equals(OSTarget.Empty)) {
				this.target = DaemonProperties.Target;
			}
			MultiProgress multiProgress = new MultiProgress(GettextCatalog.GetString("Preparing: ") + base.Name);
			// PrepareFinished finds the children by the keys patch and scripts, so these keys must
			// match there.
			multiProgress.Stopped += this.PrepareFinished;
			multiProgress.Add("patch", this.FetchFile(patchFileName, null));
			MultiProgress scriptsProgress =
				new MultiProgress(GettextCatalog.GetString("Preparing Scripts"));
			foreach (string scriptFile in scripts) {
				scriptsProgress.Add(cache.DownloadAsync(scriptFile));
			}
			// The scripts group is started here, while the outer progress is started only after
			// every child has been added.
			scriptsProgress.Start();
			multiProgress.Add("scripts", scriptsProgress);
			foreach (Package p in Packages) {
				multiProgress.Add(p.Fetch());
			}
			multiProgress.Start();
			return multiProgress;
		}

		/// <summary>
		/// Appends the name as one line to directory.3 in dir, creating that file if it is missing;
		/// a name that is already listed is appended again.
		/// </summary>
		private void UpdateDirectoryList(string dir, string file)
		{
			using (StreamWriter sw = File.AppendText(dir + "/directory.3")) {
				sw.Write(file + "\n");
			}
		}

		/// <summary>
		/// Resolves name under baseDir and throws unless the result lies strictly inside it.
		/// Example: base /x/patches with name ../other resolves to /x/other, which lacks the
		/// /x/patches/ prefix and is refused; a name that resolves to the base itself is refused
		/// too.
		/// </summary>
		private static string PathWithin(string baseDir, string name)
		{
			string root = Path.GetFullPath(baseDir).TrimEnd('/');
			string full = Path.GetFullPath(Path.Combine(root, name));
			if (!full.StartsWith(root + "/")) {
				throw new ZenException("Invalid patch file name");
			}
			return full;
		}

		/// <summary>
		/// Creates the destination folder when it is missing and overwrites any existing file.
		/// </summary>
		private void Copy(string source, string dest)
		{
			if (!Directory.Exists(Path.GetDirectoryName(dest))) {
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
			}
			File.Copy(source, dest, true);
		}

		/// <summary>
		/// The list always ends with PatchBase, so it is never empty; it is only PatchBase when the
		/// ProdDB folder is missing.
		/// </summary>
		private string[] GetYastBases(string productName)
		{
			ArrayList ret = new ArrayList();

			string prodDbDir = "/var/adm/YaST/ProdDB";
			if (!Directory.Exists(prodDbDir)) {
				return new string[] { PatchBase };
			}

			// Iterate over all the base files under ProdDB

			foreach (string baseFile in Directory.GetFiles(prodDbDir)) {

				// Inside a +Product: block, a line whose text before the first dash equals
				// productName marks a match. After the block closes, an =YouPath line with exactly
				// two space-separated tokens adds PatchBase/second token. Example: =YouPath foo
				// gives PatchBase/foo. The match flag is never reset within a file.
				using (StreamReader sr = new StreamReader(File.Open(baseFile, FileMode.Open))) {

					string line = null;
					bool lineMatch = false;
					bool inProduct = false;

					while ((line = sr.ReadLine()) != null) {

						// Look for the +Product: ... -Product: section in the file
						if (line == "+Product:") {
							inProduct = true;
						} else if (inProduct && line == "-Product:") {
							inProduct = false;

						// Within a product section, see if the product-name matches the product-name we're
						// operating on.
						} else if (inProduct) {
							string[] tokens = line.Split(new char[] { '-' });
							// Split always gives at least one token. An =YouPath line met while
							// still inside the block lands in this branch, not in the one below.
							if (tokens.Length > 0 && tokens[0] == productName) {
								lineMatch = true;
							}

						// If we have found our matching product, and this line matches the YouPath=<path>
						// format, we need to reflect the change.
						} else if (lineMatch && line.StartsWith("=YouPath")) {
							string[] tokens = line.Split(new char[] { ' ' });
							// A path that contains spaces yields more than two tokens and is
							// skipped.
							if (tokens.Length == 2) {
								string youPath = PatchBase + "/" + tokens[1].Trim();
								if (!ret.Contains(youPath)) {
									ret.Add(youPath);
									// Reading this file stops after the first new path; a path
									// already in the list does not stop it.
									break;
								}
							}
						}
					}
				}
			}

			// Add the default path as well.

			if (!ret.Contains(PatchBase)) {
				ret.Add(PatchBase);
			}

			return (string[]) ret.ToArray(typeof(string));
		}

		/// <summary>
		/// Resolves the product if it is still empty, and throws when the target lacks it. It then
		/// creates the rpm, patches, update and update/patches folders under every base of every
		/// target product. The patch, scripts and packages are copied only under the first base of
		/// this bundle's product.
		/// </summary>
		private void CreateYOUFiles(string patchPath, string[] scriptPaths)
		{
			if (product.Equals(SUSEProduct.Empty)) {
				product = ProductFromName(productName);
				if (product.Equals(SUSEProduct.Empty)) {
					throw new ZenException("Could not find product");
				}
			}

			// Index 0 is the first product path found, in Directory.GetFiles order, or PatchBase
			// when none is found.
			string youBase = GetYastBases(product.Name)[0];

			foreach (SUSEProduct usedProduct in target.SUSEProducts) {
				foreach (string lProductBase in GetYastBases(usedProduct.Name)) {
					
					if (!Directory.Exists(lProductBase)) {
						Directory.CreateDirectory(lProductBase);
					}
					if (!Directory.Exists(lProductBase + "/rpm")) {
						Directory.CreateDirectory(lProductBase + "/rpm");
					}
					if (!Directory.Exists(lProductBase + "/patches")) {
						Directory.CreateDirectory(lProductBase + "/patches");
					}
					if (!Directory.Exists(lProductBase + "/update")) {
						Directory.CreateDirectory(lProductBase + "/update");
					}
					if (!Directory.Exists(lProductBase + "/update/patches")) {
						Directory.CreateDirectory(lProductBase + "/update/patches");
					}
				}
			}
			
			// Actually copy the patch file into place.
			string destFile = PathWithin(youBase + "/patches", patchFileName);
			// The directory.3 entry goes in the folder the file actually landed in, which is a
			// subfolder of patches when patchFileName contains one.
			Copy(patchPath, destFile);
			UpdateDirectoryList(Path.GetDirectoryName(destFile), patchFileName);

			foreach (string scriptPath in scriptPaths) {
				// Only each script's file name is kept, so two scripts with the same name
				// overwrite each other under scripts, a folder that Copy creates.
				string scriptDest = youBase + String.Format("/scripts/{0}", Path.GetFileName(scriptPath));
				Copy(scriptPath, scriptDest);
			}

			// Copy over package files

			foreach (Package lPackage in Packages) {
				string packageDest =
					youBase + String.Format("/rpm/{0}/{1}",
					ArchUtility.ToString(lPackage.Arch),
						Path.GetFileName(lPackage.FileName));
				Copy(lPackage.FileName, packageDest);
			}
		}

		/// <summary>
		/// Does nothing unless the combined progress succeeded. Script paths are taken in child
		/// order, and if CreateYOUFiles throws, prepared stays false.
		/// </summary>
		private void PrepareFinished(Progress progress)
		{
			if (progress.Status != ProgressStatus.Succeeded) {
				return;
			}

			MultiProgress multiProgress = (MultiProgress) progress;
			string patchPath = ((DownloadProgress) multiProgress["patch"]).Path;
			ArrayList scriptPaths = new ArrayList();

			MultiProgress scriptsProgress = (MultiProgress) multiProgress["scripts"];
			foreach (DownloadProgress downloadProgress in scriptsProgress.Children) {
				scriptPaths.Add(downloadProgress.Path);
			}

			CreateYOUFiles(patchPath, (string[]) scriptPaths.ToArray(typeof(string)));

			this.prepared = true;
		}

		/// <summary>
		/// Only logs each line of the apply run, stdout as info and stderr as error; status is left
		/// alone.
		/// </summary>
		protected static void HandlePatchInstallOutput(object sender, EventArgs args)
		{
			ProcessProgressArgs pargs = args as ProcessProgressArgs;
			if (pargs.IsStdout)
				log.Info("online_update output: " + pargs.Line);
			else
				log.Error("online_update error: " + pargs.Line);
		}

		/// <summary>
		/// After verification, status becomes Unknown when online_update lists this patch by name,
		/// as one still to be applied; Install treats that as failure.
		/// </summary>
		protected void HandlePatchVerifyOutput(object sender, EventArgs args)
		{
			ProcessProgressArgs pargs = args as ProcessProgressArgs;
			if (pargs.IsStdout) {
				// Output is simply the list of names of patches that need to be
				// applied (and thus're are the ones which'll be left over)
				if (pargs.Line == patchName) {
					// Only an exact whole-line match counts; a line with extra spaces or other
					// text does not.
					status = BundleStatus.Unknown;
				}
			} else {
				// Something went wrong, log it
				log.Error("online_update error: " + pargs.Line);
			}
		}

		/// <summary>
		/// Escapes backslashes before quotes, so the backslashes added for quotes are not doubled.
		/// Example: a"b becomes "a\"b" with the quotes around it. Null yields an empty string, so
		/// nothing follows -S.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (value == null) {
				return String.Empty;
			}
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		public override void Install(Progress progress, BundleTransactionFlags flags)
		{
			// Refuses to start while another transaction holds the block.
			if (Transaction.IsBlocked) {
				throw new ZenException(GettextCatalog.GetString("Another transaction is already running."));
			}

			// Transaction.Allow runs in the finally block, so the block is released even if
			// anything in between throws.
			Transaction.Block();

			try {
				string cmdLineBase;
				if (product.Name == "SUSE LINUX") {
					// Contrary to documentation, online_update needs the name and not the filename...
					cmdLineBase = patchName;
				} else {
					cmdLineBase = patchFileName;
				}

				string cmdLine;
				// The two command lines differ only by -n, which is added when signatures are not
				// required.
				if (PreferenceManager.GetBoolean("require-signatures")) {
					cmdLine = String.Format("-i -f -S {0}", QuoteArgument(cmdLineBase));
				} else {
					cmdLine = String.Format("-n -i -f -S {0}", QuoteArgument(cmdLineBase));
				}

				ProcessStartInfo psi =
					new ProcessStartInfo("/usr/bin/online_update", cmdLine);
				ProcessProgress pp = new ProcessProgress("online_update process", psi);
				pp.GotOutput += HandlePatchInstallOutput;
				pp.Start();
				// The exit code of the apply run is not checked; only the verify run below decides
				// the outcome.
				pp.WaitForStop();

				// Verify the full list of patches: the patch is installed unless it is still listed
				status = BundleStatus.Installed;
				// status is set to Installed before this run so that the output handler only has
				// to lower it.
				psi = new ProcessStartInfo("/usr/bin/online_update", "-I");
				pp = new ProcessProgress("online_update process", psi);
				pp.GotOutput += HandlePatchVerifyOutput;
				pp.Start();
				pp.WaitForStop();

				// A nonzero exit from the verify run fails whatever was listed. Otherwise a listed
				// patch fails, and only a clean result calls OnTransacted.
				if (pp.ExitCode != 0) {
					status = BundleStatus.Unknown;
					progress.Fail(String.Format(
							GettextCatalog.GetString("Could not install patch \"{0}\": online_update exited with code {1}"),
							patchName, pp.ExitCode));
				} else if (status != BundleStatus.Installed) {
					progress.Fail(String.Format(
							GettextCatalog.GetString("Could not install patch \"{0}\""),
							patchName));
				} else {
					progress.Finish();
					OnTransacted();
				}
			} finally {
				Transaction.Allow();
			}
		}

		public override void Remove(Progress progress, BundleTransactionFlags flags)
		{
			// Always fails the progress and touches nothing on disk.
			progress.Fail("Patch bundles cannot be removed.");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Writes the four entries that the serialization constructor reads back, under the
			// same keys.
			base.GetObjectData(info, context);
			info.AddValue("patch-name", patchName);
			info.AddValue("patch-file-name", patchFileName);
			info.AddValue("product-name", productName);
			info.AddValue("patch-scripts", scripts);
		}

		// Aux functions

		private SUSEProduct ProductFromName(string productName)
		{
			// Returns the first target product with exactly this name, or Empty when none matches
			// or the target lists no products.
			if (target.SUSEProducts != null) {
				foreach (SUSEProduct candidate in target.SUSEProducts) {
					if (candidate.Name == productName) {
						return candidate;
					}
				}
			}
			return SUSEProduct.Empty;
		}

		public override void SetPayload(XmlTextReader reader, string baseUri, OSTarget target)
		{
			this.baseUri = baseUri;
			// With a target given, the base reader consumes the payload and only an already known
			// productName is checked; the patch elements are read only on the empty-target path
			// below.
			if (!target.Equals(OSTarget.Empty)) {
				this.target = target;
				base.SetPayload(reader, baseUri, target);
				if (productName != null) {
					product = ProductFromName(productName);
					if (product.Equals(SUSEProduct.Empty)) {
						throw new ZenException("Invalid product '{0}' for this device", productName);
					}
				}
				return;
			}
			// An empty payload element has no end tag to stop at.
			bool empty = reader.IsEmptyElement;
			// Reads the name, product, filename and script elements up to the closing payload tag.
			// A product is checked only if this.target is already set.
			while (!empty && reader.Read()) {
				string localName = reader.LocalName;
				if (reader.NodeType == XmlNodeType.Element) {
					if (localName != null) {
						if (localName == "name") {
							patchName = reader.ReadString();
						} else if (localName == "product") {
							productName = reader.ReadString();
							if (!this.target.Equals(OSTarget.Empty)) {
								product = ProductFromName(productName);
								if (product.Equals(SUSEProduct.Empty)) {
									throw new ZenException("Invalid product '{0}' for this device", productName);
								}
							}
						} else if (localName == "filename") {
							patchFileName = reader.ReadString();
						} else if (localName == "prescript") {
							// Prescripts and postscripts share one list, so which kind a script
							// was is not kept.
							scripts.Add(reader.ReadString());
						} else if (localName == "postscript") {
							scripts.Add(reader.ReadString());
						}
					}
				}
				if (reader.NodeType == XmlNodeType.EndElement) {
					// Stops at the payload end tag; end tags of child elements are passed over.
					if (localName == "payload") {
						break;
					}
				}
			}
		}
	}
}
