using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Serialization;
using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {

	/// <summary>
	/// A unit of software that can be prepared, installed and removed. Implementations are
	/// registered by type name with BundleManager.Register.
	/// Serialized with an explicit storage version. The catalogs the bundle belongs to and
	/// the prepared flag are not stored.
	/// </summary>
	[Serializable]
	public abstract class Bundle : ISerializable {
		private static readonly ILog log = LogManager.GetLogger (typeof (Bundle));

		protected string id;
		protected string name;
		protected int version;
		protected bool prepared;
		protected BundleStatus status = BundleStatus.Unknown;

		string displayName;
		string description;
		string type;
		bool hidden;
		bool explorable = true;
		bool latest;
		string[] licenses = new string [0];

		ArrayList dependencies = new ArrayList ();
		ArrayList scripts = new ArrayList ();
		ArrayList catalogs = new ArrayList ();

		/// <summary>
		/// Raised when Status is set to a new value and when a transaction of the bundle ends.
		/// </summary>
		public event EventHandler StatusChanged;

		protected Bundle ()
		{
		}

		protected Bundle (SerializationInfo info, StreamingContext context)
		{
			int storageVersion = info.GetInt32 ("bundle-storage-version");

			if (storageVersion != 1)
				throw new ZenException (GettextCatalog.GetString ("Unknown bundle storage version '{0}'"), storageVersion);

			id = info.GetString ("id");
			name = info.GetString ("name");
			version = info.GetInt32 ("version");
			status = (BundleStatus) info.GetValue ("status", typeof (BundleStatus));
			displayName = info.GetString ("display-name");
			description = info.GetString ("description");
			type = info.GetString ("type");
			hidden = info.GetBoolean ("hidden");
			explorable = info.GetBoolean ("explorable");
			latest = info.GetBoolean ("latest");
			licenses = (string[]) info.GetValue ("licenses", typeof (string[]));
			// The lists are kept as they are: their items may still be filled in by the formatter.
			dependencies = (ArrayList) info.GetValue ("dependencies", typeof (ArrayList));
			scripts = (ArrayList) info.GetValue ("scripts", typeof (ArrayList));
		}

		public virtual void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			info.AddValue ("bundle-storage-version", 1);
			info.AddValue ("id", id);
			info.AddValue ("name", name);
			info.AddValue ("version", version);
			info.AddValue ("status", status);
			info.AddValue ("display-name", displayName);
			info.AddValue ("description", description);
			info.AddValue ("type", type);
			info.AddValue ("hidden", hidden);
			info.AddValue ("explorable", explorable);
			info.AddValue ("latest", latest);
			info.AddValue ("licenses", licenses);
			info.AddValue ("dependencies", dependencies);
			info.AddValue ("scripts", scripts);
		}

		public string Id {
			get { return id; }
			set { id = value; }
		}

		public string Name {
			get { return name; }
			set { name = value; }
		}

		public string DisplayName {
			get { return displayName; }
			set { displayName = value; }
		}

		public string Description {
			get { return description; }
			set { description = value; }
		}

		/// <summary>
		/// The type name the bundle was created from (see BundleManager.CreateBundle).
		/// </summary>
		public string Type {
			get { return type; }
			set { type = value; }
		}

		public int Version {
			get { return version; }
			set { version = value; }
		}

		public BundleStatus Status {
			get { return status; }
			set {
				if (status == value)
					return;

				status = value;
				OnStatusChanged ();
			}
		}

		public bool IsInstalled {
			get { return status == BundleStatus.Installed; }
		}

		public bool IsPrepared {
			get { return prepared; }
		}

		public bool IsHidden {
			get { return hidden; }
			set { hidden = value; }
		}

		public bool IsExplorable {
			get { return explorable; }
			set { explorable = value; }
		}

		/// <summary>
		/// Marks the latest version of the bundle; catalog lookups stop at it.
		/// </summary>
		public bool IsLatest {
			get { return latest; }
			set { latest = value; }
		}

		public string[] Licenses {
			get { return licenses; }
		}

		public Catalog[] Catalogs {
			get {
				lock (catalogs) {
					return (Catalog[]) catalogs.ToArray (typeof (Catalog));
				}
			}
		}

		public BundleDependency[] Dependencies {
			get {
				lock (dependencies) {
					return (BundleDependency[]) dependencies.ToArray (typeof (BundleDependency));
				}
			}
		}

		public void AddDependency (BundleDependency dep)
		{
			lock (dependencies) {
				dependencies.Add (dep);
			}
		}

		public void AddScript (BundleScript script)
		{
			lock (scripts) {
				scripts.Add (script);
			}
		}

		/// <summary>
		/// Called by a catalog when the bundle is added to it; a catalog is listed once.
		/// </summary>
		public virtual void AddCatalog (Catalog catalog)
		{
			lock (catalogs) {
				if (!catalogs.Contains (catalog))
					catalogs.Add (catalog);
			}
		}

		public virtual void RemoveCatalog (Catalog catalog)
		{
			lock (catalogs) {
				catalogs.Remove (catalog);
			}
		}

		/// <summary>
		/// Checks the bundle against the system and returns its status. The base only knows the
		/// status kept in memory.
		/// </summary>
		public virtual BundleStatus Verify ()
		{
			return status;
		}

		/// <summary>
		/// Starts fetching what the bundle needs and returns the progress of that; IsPrepared is
		/// true once it has succeeded.
		/// </summary>
		public abstract Progress Prepare (BundleTransactionFlags flags);

		/// <summary>
		/// Installs the bundle, finishing or failing the given progress before it returns.
		/// </summary>
		public abstract void Install (Progress progress, BundleTransactionFlags flags);

		public abstract void Remove (Progress progress, BundleTransactionFlags flags);

		/// <summary>
		/// Runs the scripts of the given type in the order they were added. Throws if one of them
		/// exits with a non-zero code; the scripts after it are not run.
		/// </summary>
		public void ExecuteScripts (BundleScriptType type)
		{
			BundleScript[] list;
			lock (scripts) {
				list = (BundleScript[]) scripts.ToArray (typeof (BundleScript));
			}

			foreach (BundleScript script in list) {
				if (script.Type == type)
					RunScript (script);
			}
		}

		/// <summary>
		/// Writes the command line or script text to a temporary file and runs it with /bin/sh.
		/// A script still running after MaxWaitTime is left running and does not fail.
		/// </summary>
		void RunScript (BundleScript script)
		{
			byte[] text;
			if (script.Command != null)
				text = System.Text.Encoding.UTF8.GetBytes (script.Command + "\n");
			else if (script.Data != null)
				text = script.Data;
			else
				return;

			string path = Path.GetTempFileName ();
			// Owner only: the script may carry secrets.
			Mono.Unix.Native.Syscall.chmod (path, Mono.Unix.Native.FilePermissions.S_IRUSR | Mono.Unix.Native.FilePermissions.S_IWUSR);

			Process proc = new Process ();
			try {
				using (FileStream stream = File.Open (path, FileMode.Create)) {
					stream.Write (text, 0, text.Length);
				}

				proc.StartInfo.FileName = "/bin/sh";
				proc.StartInfo.Arguments = "\"" + path + "\"";
				proc.StartInfo.UseShellExecute = false;
				// The file is removed when the script ends, also after a timeout.
				proc.EnableRaisingEvents = true;
				proc.Exited += delegate { DeleteScriptFile (path); };

				log.InfoFormat ("Running {0} script of bundle '{1}'", script.Type, this);
				proc.Start ();
			} catch {
				DeleteScriptFile (path);
				throw;
			}

			int wait = script.MaxWaitTime < 0 ? -1 : script.MaxWaitTime;
			if (!proc.WaitForExit (wait)) {
				log.WarnFormat ("{0} script of bundle '{1}' still running after {2} ms, not waiting for it",
						script.Type, this, script.MaxWaitTime);
				return;
			}

			int code = proc.ExitCode;
			proc.Close ();
			DeleteScriptFile (path);

			if (code != 0)
				throw new ZenException (GettextCatalog.GetString ("{0} script of bundle '{1}' failed with exit code {2}"),
						script.Type, this, code);
		}

		static void DeleteScriptFile (string path)
		{
			try {
				File.Delete (path);
			} catch (Exception e) {
				log.Info (String.Format ("Failed to delete script file '{0}': {1}", path, e.Message));
			}
		}

		/// <summary>
		/// Subclasses call this when an install or removal has ended, after setting status, so
		/// listeners record the new status.
		/// </summary>
		protected void OnTransacted ()
		{
			OnStatusChanged ();
		}

		void OnStatusChanged ()
		{
			EventHandler handler = StatusChanged;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}

		/// <summary>
		/// Bundles are equal when their Id and Version are.
		/// </summary>
		public override bool Equals (object o)
		{
			Bundle other = o as Bundle;
			if (other == null)
				return false;

			return id == other.id && version == other.version;
		}

		public override int GetHashCode ()
		{
			return (id == null ? 0 : id.GetHashCode ()) ^ version;
		}

		public override string ToString ()
		{
			return name;
		}
	}
}
