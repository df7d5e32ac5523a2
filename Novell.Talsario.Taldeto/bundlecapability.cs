/*
 * Mounts a package repository URI and turns its bundle and catalog metadata into catalogs
 * registered with BundleManager. Mount calls Refresh, which starts an asynchronous download of the
 * bundle list; BundleDownloadFinished then runs LoadBundles on a pool thread. LoadBundles parses
 * the XML into Bundle objects with the static parse helpers, downloads the catalog list
 * synchronously and hands both to LoadCatalogs. Bundles that no catalog references go to the
 * mandatory catalog, and the catalogs and mandatory bundles are kept so ClearCatalogs can
 * unregister them on the next load or on Dispose. ResolverResult is a separate holder for install
 * and removal lists.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Xml.XPath;
using System.Collections;
using log4net;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto
{
	[Serializable]
	public class BundleCapability : ICapability, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(BundleCapability));
		
		/// <summary>
		/// Maps element names found under a "common" element to parser delegates; it is static, so
		/// every instance shares one table, and registering a tag again replaces the earlier
		/// delegate.
		/// </summary>
		private static Hashtable commonParsers = new Hashtable();
		
		private string uri;
		
		private WebCache cache;		
		/// <summary>
		/// Local path of the downloaded bundle metadata, set by BundleDownloadFinished just before
		/// LoadBundles is queued to read it.
		/// </summary>
		private string bundleFilePath;

		/// <summary>
		/// Kept so ClearCatalogs can remove exactly the catalogs and mandatory bundles this
		/// instance registered.
		/// </summary>
		private Catalog[] catalogs;
		private Bundle[] mandatoryBundles;
		
		private ZenService service;

		/// <summary>
		/// Recreated by each Refresh; the two child progresses are finished by LoadBundles, and a
		/// failure there fails the parent.
		/// </summary>
		private MultiProgress refreshProgress;
		private Progress catalogProgress;
		private Progress bundleProgress;

		private bool disposed = false;
		
		/// <summary>
		/// The cache authenticates with the device ID and secret read once here, so later
		/// preference changes do not reach it.
		/// </summary>
		public BundleCapability()
		{
			cache = new WebCache();
			cache.User = PreferenceManager.GetDeviceID();
			cache.Password = PreferenceManager.GetSecret();
		}
		
		/// <summary>
		/// Gets the name of this capability.
		/// </summary>
		public string Name
		{
			get { return "pkgmgt-repo"; }
		}
		
		/// <summary>
		/// Gets the service this capability is mounted under.
		/// </summary>
		public ZenService Service
		{
			get { return service; }
		}
		
		/// <summary>
		/// Gets the URI that this capability is mounted on.
		/// </summary>
		public string Uri
		{
			get { return uri; }
		}

		public static void AddCommonParser(string tag, CommonParserDelegate parser)
		{
			commonParsers[tag] = parser;
		}

		public static void RemoveCommonParser(string tag, CommonParserDelegate parser)
		{
			// Removal is by tag alone; the parser argument is not compared, so whatever delegate
			// is registered under the tag is removed.
			commonParsers.Remove(tag);
		}

		/// <summary>
		/// Mounts the bundle capability.
		/// </summary>
		/// <param name="service">Service being mounted under</param>
		/// <param name="name">Name that the service was mounted under</param>
		/// <param name="uris">List of uris that are mounted</param>
		public Progress Mount(ZenService service, string name, string[] uris)
		{
			this.service = service;

			// Use the first location as the URI
			uri = uris[0];
			
			log.Info(String.Format("Mounting '{0}'", uri));
			// Returns at once with the running refresh progress; bundles and catalogs are loaded
			// later on another thread.
			return Refresh();
		}
		
		/// <summary>
		/// Runs on a pool thread after the metadata download. Parsed bundles are not registered
		/// anywhere until LoadCatalogs sorts them, and any exception, including from the
		/// synchronous catalog download, fails the whole refresh progress.
		/// </summary>
		private void LoadBundles()
		{
			try
			{
				Bundle[] bundles = BundlesFromXml(service.Target, uri, bundleFilePath);
				bundleProgress.Finish();

				log.Info(String.Format("Loaded {0} bundles", bundles.Length));

				string downloadedFile = cache.Download(uri + "getCatalogInfo");
				LoadCatalogs(downloadedFile, bundles);
                catalogProgress.Finish();                
			}
			catch (Exception e)
			{
				log.Info("Failed to load bundles: " + e);
				refreshProgress.Fail(e, GettextCatalog.GetString("Failed to load bundles: ") + e.Message);
			}
		}
		
		/// <summary>
		/// Unregisters and disposes the catalogs and takes the leftover bundles out of the
		/// mandatory catalog, then nulls both fields so a second call does nothing.
		/// </summary>
		private void ClearCatalogs()
		{
			log.Info("Clearing catalogs");
			
			if (catalogs != null)
			{
				foreach (Catalog catalog in catalogs)
				{
					BundleManager.Remove(catalog);
					catalog.Dispose();
				}
				
				catalogs = null;
			}
			
			if (mandatoryBundles != null)
			{
				foreach (Bundle bundle in mandatoryBundles)
					BundleManager.MandatoryCatalog.Remove(bundle);
				
				mandatoryBundles = null;
			}
		}

		public Progress Refresh()
		{
			refreshProgress = new MultiProgress(String.Format(GettextCatalog.GetString("Refreshing bundles at '{0}'"), uri));
			// Hooked before Start so completion or failure of the whole refresh is always logged.
			refreshProgress.Stopped += new ProgressUpdate(RefreshFinished);
			
			// Create a multi-progress which will contain progress for getting the bundles
			// and finding which catalogs the bundles belong to
			bundleProgress = new Progress(GettextCatalog.GetString("Adding Bundles"));
			refreshProgress.Add(bundleProgress);
			
			catalogProgress = new Progress(GettextCatalog.GetString("Adding Catalogs"));
			refreshProgress.Add(catalogProgress);

			// The target name is appended to the request, so the server returns metadata for this
			// device's OS target.
			Progress progress = cache.DownloadAsync(uri + "getBundleInfo/" + service.Target.Name);
			refreshProgress.Add(progress);
			// This handler continues the chain: on success it queues LoadBundles with the
			// downloaded file.
			progress.Stopped += new ProgressUpdate(BundleDownloadFinished);
						
			refreshProgress.Start();
			
			return refreshProgress;
		}
		
		private void RefreshFinished(Progress progress)
		{
			if (progress.Status == Novell.Talsario.Taldeto.Public.ProgressStatus.Succeeded)
				log.Info("Bundle refresh completed");
			else
				log.Info("Bundle refresh failed: " + progress.Message);
		}
		
		private void BundleDownloadFinished(Progress progress)
		{
			if (progress.Status == Novell.Talsario.Taldeto.Public.ProgressStatus.Succeeded)
			{
				log.Info("Bundle metadata download completed");
				
				// The cast relies on the progress returned by DownloadAsync being a
				// DownloadProgress carrying the saved file path.
				DownloadProgress dlProgress = (DownloadProgress)progress;
				bundleFilePath = dlProgress.Path;
				
				// Parsing and the catalog download run on a shared pool thread rather than in the
				// download callback.
				ZenThreadPool.SharedPool.RunThread(new ThreadStart(LoadBundles));
			}
			else
				log.Info("Bundle metadata download failed: " + progress.Message);
		}
		
		/// <summary>
		/// ClearCatalogs runs on every call, while the Disposing event is raised only on the first.
		/// </summary>
		public void Dispose()
		{
			ClearCatalogs();
			
			if (!disposed)
			{
				disposed = true;
				if (Disposing != null)
					Disposing(this, new EventArgs());
			}
		}
		
		/// <summary>
		/// "0" and "1" must match exactly, "true" and "false" in any case, so "TRUE" gives true
		/// while "yes" or " 1" throws.
		/// </summary>
		private static bool ParseBoolean(string input)
		{
			if (input == "0" || input.ToLower() == "false")
				return false;
			else if (input == "1" || input.ToLower() == "true")
				return true;
			
			throw new Novell.Talsario.Taldeto.Public.ZenException(GettextCatalog.GetString("Invalid boolean '{0}'"), input);
		}
		
		/// <summary>
		/// Reads dependency children until the closing dependencies tag; every dependency must
		/// carry type="prereq", and its text becomes the required bundle id.
		/// </summary>
		private static void ParseDependencies(XmlTextReader reader, Bundle bundle)
		{
			// An empty dependencies element has no end tag to stop at.
			if (reader.IsEmptyElement)
				return;
			
			while (reader.Read())
			{
				string element = reader.LocalName;
				
				if (element == "dependency" && reader.NodeType == XmlNodeType.Element)
				{
					// Declared without new, so it is a value type; both of its fields are assigned
					// before it is added.
					BundleDependency bundleDependency;
					
					if (reader["type"] == "prereq")
						bundleDependency.Type = BundleDependencyType.PreRequires;
					else if (reader["type"] == null)
						throw new Novell.Talsario.Taldeto.Public.ZenException(GettextCatalog.GetString("No bundle dependency type specified."));
					else
						throw new Novell.Talsario.Taldeto.Public.ZenException(GettextCatalog.GetString("Unknown bundle dependency type '{0}'"), reader["type"]);
					
					bundleDependency.Id = reader.ReadString();
					bundle.AddDependency(bundleDependency);
				}
				else if (element == "dependencies" && reader.NodeType == XmlNodeType.EndElement)
					break;
			}
		}
		
		private static void ParseScript(XmlTextReader reader, Bundle bundle, BundleScriptType scriptType)
		{
			// Stays -1 when Exec has no maxTimeToWait attribute.
			int maximumTimeToWait = -1;
			string filePath = null;
			string arguments = null;
			string executorPath = null;
			string executorArguments = null;
			string script = null;
			
			// An empty script element has no end tag, so it adds no script.
			if (reader.IsEmptyElement)
				return;
			
			while (reader.Read())
			{
				string tag = reader.LocalName;
				
				if (reader.NodeType == XmlNodeType.Element)
				{
					// IsInterned returns null for a name not in the intern pool, which matches no
					// case; the case literals are interned, so matching tag names still hit their
					// cases.
					switch (String.IsInterned(tag))
					{
						case "Exec":
                            // An empty Exec element has no children to read, so no script is
                            // added.
                            if (reader.IsEmptyElement)
                                return;
							if (reader["maxTimeToWait"] != null)
								maximumTimeToWait = Int32.Parse(reader["maxTimeToWait"]);
							break;
						case "ProgramFile":
							// A Binary program file is itself the executor; a later
							// ProgramExecutor element overwrites it, since the last one read wins.
							switch (reader["type"])
							{
								case "Script":
								case "Java":
									filePath = reader["path"];
									arguments = reader["arguments"];
									break;
								case "Binary":
									executorPath = reader["path"];
									executorArguments = reader["arguments"];
									break;
							}
							break;
						case "ProgramExecutor":
							executorPath = reader["path"];
							executorArguments = reader["arguments"];
							break;
						case "Script":
							script = reader.ReadString();
							break;
					}
				}
				else if (reader.NodeType == XmlNodeType.EndElement && tag == "Exec")
					break;
				
			}
			
			// An executor takes precedence over inline text. A Script or Java program file with no
			// executor yields no script, because filePath alone is never used.
			if (executorPath != null)
			{
				BundleScript bundleScript = new BundleScript(scriptType);
				// Null parts format as empty text: executor "/bin/sh" with args "-x" and file
				// "run.sh" with args "a" gives "/bin/sh -x run.sh a", while "/bin/sh" alone gives
				// "/bin/sh" plus three spaces.
				bundleScript.Command = String.Format("{0} {1} {2} {3}", executorPath, executorArguments, filePath, arguments);
				bundleScript.MaxWaitTime = maximumTimeToWait;
				bundle.AddScript(bundleScript);
			}
			else if (script != null && script != String.Empty)
			{
				BundleScript bundleScript = new BundleScript(scriptType);
				// ASCII encoding turns any non-ASCII character in the script into '?'.
				bundleScript.Data = Encoding.ASCII.GetBytes(script);
				bundleScript.MaxWaitTime = maximumTimeToWait;
				bundle.AddScript(bundleScript);
			}
		}

		/// <summary>
		/// The guid is read from the bundle element before moving on. The first child must be
		/// "type", whose text selects the concrete Bundle from BundleManager; any other first
		/// child, such as name, throws the "Expected 'type'" error.
		/// </summary>
		private static Bundle ParseBundle(XmlTextReader reader, Novell.Talsario.Taldeto.Public.OSTarget target, string baseUri)
		{
			Bundle bundle = null;
			string id = reader["guid"];
			
			while (reader.Read())
			{
				string tag = reader.LocalName;
				
				if (reader.NodeType == XmlNodeType.Element)
				{
					switch (String.IsInterned(tag))
					{
						case "type":
							bundle = BundleManager.CreateBundle(reader.ReadString());
							bundle.Id = id;
							break;
						case "name":
							bundle.Name = reader.ReadString();
							break;
						case "displayName":
							bundle.DisplayName = reader.ReadString();
							break;
						case "description":
							bundle.Description = reader.ReadString();
							break;
						case "version":
							string version = reader.ReadString();
							try
							{
								// Only integer versions are accepted; "1.2" throws the version
								// error.
								bundle.Version = Int32.Parse(version);
							}
							catch (FormatException)
							{
								throw new Novell.Talsario.Taldeto.Public.ZenException(GettextCatalog.GetString("Failed to parse bundle version '{0}'"), version);
							}
							break;
						case "hidden":
							bundle.IsHidden = ParseBoolean(reader.ReadString());
							break;
						case "explorable":
							bundle.IsExplorable = ParseBoolean(reader.ReadString());
							break;
						case "latest":
							bundle.IsLatest = ParseBoolean(reader.ReadString());
							break;
						case "predist":
							ParseScript(reader, bundle, BundleScriptType.PrePrepare);
							break;
						case "postdist":
							ParseScript(reader, bundle, BundleScriptType.PostPrepare);
							break;
						case "preinst":
							ParseScript(reader, bundle, BundleScriptType.PreInstall);
							break;
						case "postinst":
							ParseScript(reader, bundle, BundleScriptType.PostInstall);
							break;
						case "preremovals":
							ParseScript(reader, bundle, BundleScriptType.PreRemove);
							break;
						case "postremovals":
							ParseScript(reader, bundle, BundleScriptType.PostRemove);
							break;
						case "dependencies":
							ParseDependencies(reader, bundle);
							break;
						case "payload":
							// A payload applies when its ostarget matches this target or is
							// absent; untargeted payloads are set with OSTarget.Empty, and each
							// matching payload calls SetPayload again.
							if (reader["ostarget"] == target.Name || reader["ostarget"] == null)
							{
								IZenBundle iZenBundle = bundle as IZenBundle;
								if (iZenBundle == null)
									throw new Novell.Talsario.Taldeto.Public.ZenException(GettextCatalog.GetString("'{0}' does not implement IZenBundle"), bundle.GetType());
								
								iZenBundle.SetPayload(reader, baseUri, reader["ostarget"] != null ? target : Novell.Talsario.Taldeto.Public.OSTarget.Empty);
							}
							break;
					}
					
					if (bundle == null)
						throw new Novell.Talsario.Taldeto.Public.ZenException(GettextCatalog.GetString("Expected 'type', but got '{0}'"), tag);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && tag == "bundle")
					break;
			}
			
			return bundle;
		}
		
		/// <summary>
		/// Walks every descendant until the closing common tag and hands each non-empty element
		/// with a registered name to its parser, passing this capability; unknown tags are skipped
		/// but their children are still visited.
		/// </summary>
		private void ParseCommons(XmlTextReader reader, Novell.Talsario.Taldeto.Public.OSTarget target, string baseUri)
		{
			if (reader.IsEmptyElement)
			    return;
			    
			while (reader.Read())
			{
				string tag = reader.LocalName;
				
				if (reader.NodeType == XmlNodeType.Element)
				{
					CommonParserDelegate commonParser = commonParsers[tag] as CommonParserDelegate;
					if (commonParser != null && !reader.IsEmptyElement)
						commonParser(this, reader, target, baseUri);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && tag == "common")
					break;
			}
		}
		
		/// <summary>
		/// Parses with the daemon's own target and no base URI for payload locations.
		/// </summary>
		public Bundle[] BundlesFromXml(string file)
		{
			return BundlesFromXml(DaemonProperties.Target, null, file);
		}
		
		public Bundle[] BundlesFromXml(Novell.Talsario.Taldeto.Public.OSTarget target, string baseUri, string file)
		{
			XmlTextReader reader;
			ArrayList bundlesList = new ArrayList();
			
			using (StreamReader streamReader = new StreamReader(File.Open(file, FileMode.Open)))
			{
				reader = new XmlTextReader(streamReader);
				// With no resolver, external DTDs and entities in the metadata are not fetched.
				reader.XmlResolver = null;
			
				while (reader.Read())
				{
					string tag = reader.LocalName;
					
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (String.IsInterned(tag))
						{
							case "common":
								ParseCommons(reader, target, baseUri);
								break;
							case "bundle":
								try
								{
									// A bundle that fails to parse is logged and left out, but
									// errors from common parsers or malformed XML end the whole
									// call.
									Bundle bundle = ParseBundle(reader, target, baseUri);
									bundlesList.Add(bundle);
								}
								catch (Exception e)
								{
									log.Info("Failed to parse bundle: " + e.Message);
								}
								break;
						}
					}
				}
				
				return (Bundle[])bundlesList.ToArray(typeof(Bundle));
			}
		}
		
		/// <summary>
		/// Returns every bundle with the guid, or null rather than an empty array when none match,
		/// which LoadCatalogs checks for.
		/// </summary>
		private static Bundle[] FindBundles(Bundle[] haystack, string guid)
		{
			ArrayList bundles = new ArrayList();
			
			foreach (Bundle bundle in haystack)
			{
				if (bundle.Id == guid)
					bundles.Add(bundle);
			}
			
			if (bundles.Count == 0)
				return null;
			
			return (Bundle[])bundles.ToArray(typeof(Bundle));
		}
		
		/// <summary>
		/// Each catalog element needs a guid attribute and name, displayName, priority and hidden
		/// children, or the call throws. Registration happens only after the whole document is
		/// read, so a failure leaves nothing registered after ClearCatalogs. Example: bundles A, B,
		/// C and one catalog listing A and D logs a warning for D, puts A in the catalog, and makes
		/// B and C mandatory.
		/// </summary>
		public void LoadCatalogs(string path, Bundle[] bundles)
		{
			ArrayList catalogList = new ArrayList();
			ArrayList unusedBundleList = new ArrayList(bundles);
			
			ClearCatalogs();
			
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(path);
			
			// The document root must be "catalogs"; otherwise this is null and the loop below
			// throws.
			XmlNode catalogsContainerNode = doc.SelectSingleNode("catalogs");
			
			foreach (XmlNode node in catalogsContainerNode.SelectNodes("catalog"))
			{
				Catalog catalog = new Catalog();
				
				catalog.Id = node.Attributes["guid"].Value;
				catalog.Name = node.SelectSingleNode("name").InnerText;
				catalog.DisplayName = node.SelectSingleNode("displayName").InnerText;
				catalog.Priority = Int32.Parse(node.SelectSingleNode("priority").InnerText);
				catalog.Service = service;
				catalog.IsHidden = ParseBoolean(node.SelectSingleNode("hidden").InnerText);

				foreach (XmlNode bundleReference in node.SelectNodes("bundles/bundle"))
				{
					string bundleGuid = bundleReference.Attributes["guid"].Value;
					
					// Find the bundle that belongs to guid.
					Bundle[] bundlesWithId = FindBundles(bundles, bundleGuid);
					
					if (bundlesWithId == null)
					{
						log.Warn(String.Format(GettextCatalog.GetString("No bundle with id '{0}' was found, needed for catalog '{1}'"), bundleGuid, catalog.Name));
						continue;
					}
					
					// A bundle listed by several catalogs is added to each of them.
					foreach (Bundle bundle in bundlesWithId)
					{
						catalog.Add(bundle);
						unusedBundleList.Remove(bundle);
					}
				}
				
				catalogList.Add (catalog);
			}
			
			catalogs = (Catalog[])catalogList.ToArray(typeof(Catalog));
			mandatoryBundles = (Bundle[])unusedBundleList.ToArray(typeof(Bundle));
			
			foreach (Catalog catalog in catalogList)
				BundleManager.Add(catalog);
			
			foreach (Bundle bundle in unusedBundleList)
				BundleManager.MandatoryCatalog.Add(bundle);
		}
		
		/// <summary>
		/// Raised once, on the first Dispose call.
		/// </summary>
		public event EventHandler Disposing;
	}
	
	/// <summary>
	/// Holds the two arrays exactly as passed to the constructor; nothing is copied or reordered.
	/// </summary>
	public class ResolverResult
	{
		private Bundle[] installs;
		private Bundle[] removals;
		
		public ResolverResult(Bundle[] installs, Bundle[] removals)
		{
			this.installs = installs;
			this.removals = removals;
		}
		
		/// <summary>
		/// Gets the bundles to install, the first element is the last step to take.
		/// </summary>
		public Bundle[] Installs { get { return installs; } }
		
		/// <summary>
		/// Gets the bundles to remove, the first element is the last step to take.
		/// </summary>
		public Bundle[] Removals { get { return removals; } }
	}
}
