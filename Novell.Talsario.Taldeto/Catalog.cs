using System;
using System.Collections;
using System.Runtime.Serialization;
using Novell.Talsario.Taldeto.Public;
using ZU = Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// This represents a catalog of bundles <BR/>
	/// You can do adds and removes but you cannnot do bundle updates (just remove and then add),
	/// updating a bundle will cause an Exception<BR/>
	/// <BR/>
	/// To update a catalog, you need to do a get on it first to ensure that it does not already exist
	/// </summary>
	[Serializable]
	public class Catalog : IDisposable, ISerializable
	{
		#region Member Variables
		//Catalog Naming
		/// <summary>
		/// unique id of the catalog (may be hashed from name value)
		/// </summary>
		protected string id = null;
		/// <summary>
		/// unique 'internal' name (e.g. bob-catalog-87f6d3adae)
		/// </summary>
		protected string name = null;
		/// <summary>
		/// unique 'external' or user name (e.g. bob bundles)
		/// </summary>
		protected string displayName = null;
		
		/// <summary>
		/// all bundles supplied for the given id (abstract id value => list of instanced bundles)
		/// </summary>
		protected Hashtable bundles;
		
		//catalog explorem visibility information
		/// <summary>
		/// show this catalog on the explorer (subscribed bundles still show)
		/// </summary>
		protected bool hidden = false;
		/// <summary>
		/// can we select this catalog in the explorer (subscribed bundles still explorable)
		/// </summary>
		protected bool explorable = true;
		/// <summary>
		/// true if disposed, false otherwise
		/// </summary>
		protected bool disposed = false;
		/// <summary>
		/// internal name of the icon used for this catalog
		/// </summary>
		protected string icon = null;
		/// <summary>
		/// the priority value of this catalog, specifies when to show this catalog on a list of mixed catalogs
		/// (lower numbers are higher priority, 0 = first, 1 = second, 2 = third ...)
		/// </summary>
		protected int priority = 0;
		/// <summary>
		/// which service produced this catalog? (so it knows how to find the bundles later)
		/// </summary>
		protected Service service = null;
		//user prefs
		/// <summary>
		/// if true, this catalog will be used to determine which bundles to download and install in response to the next heartbeat
		/// </summary>
		protected bool subscribed;
		
		/// <summary>
		/// if true, all of the bundles in this catalog will be subscribed to and the catalog cannot be unsubscribed from
		/// </summary>
		protected bool mandatory = false;
		#endregion
		
		#region Contructors
		/// <summary>
		/// sets the inital id for this catalog 
		/// use .Id and .Name to set the values to something meaningful
		/// </summary>
		public Catalog()
		{
			// A fresh GUID keeps every catalog distinct until Id is set to something meaningful.
			id = System.Guid.NewGuid().ToString();
			
			// The table is wrapped as synchronized, yet multi-step reads and writes still lock on
			// it so a lookup and the insert that follows it stay atomic.
			bundles = Hashtable.Synchronized(new Hashtable());
			hidden = false;
			explorable = true;
		}

		/// <summary>
		/// constructs a catalog with the given name and displayName,
		/// these can be changed later if needed
		/// </summary>
		/// <param name="name"></param>
		/// <param name="displayName"></param>
		public Catalog(string name, string displayName) : this()
		{
			this.name = name;
			this.displayName = displayName;
		}
		#endregion
		
		#region ISerializable Members
		/// <summary>
		/// Serialisation constructor; avert your eyes
		/// </summary>
		public Catalog(SerializationInfo info, StreamingContext context)
		{
			// The storage version is read first so that an unknown layout fails loudly instead of
			// reading fields under the wrong names.
			int version = info.GetInt32("catalog-storage-version");
				
			switch(version)
			{
			case 1:
				// Field names here must match GetObjectData exactly; renaming either side breaks
				// loading of stored catalogs.
				id = info.GetString("id");
				name = info.GetString("name");
				displayName = info.GetString("display-name");
				hidden = info.GetBoolean("hidden");
				explorable = info.GetBoolean("explorable");
				icon = info.GetString("icon");
				priority = info.GetInt32("priority");
				subscribed = info.GetBoolean("subscribed");
				// The deserialised table is used as is and is not re-wrapped as synchronized,
				// unlike the one built by the default constructor.
				bundles = (Hashtable) info.GetValue("bundles", typeof(Hashtable));
				break;
			default:
				// Only version 1 is understood; a newer stored version throws rather than loading
				// partial data.
				throw new ZenException(ZU.GettextCatalog.GetString("Unknown catalog storage version '{0}'"), version);
			}
		}
		#endregion

		#region Accessors + Mutators
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Id
		/// </summary>
		public virtual string Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
				// Every setter raises Changed, even when the new value equals the old one.
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Name
		/// </summary>
		public virtual string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.DisplayName
		/// </summary>
		public virtual string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				displayName = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Icon
		/// </summary>
		public virtual string Icon
		{
			get
			{
				return icon;
			}
			set
			{
				icon = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Priority
		/// </summary>
		public virtual int Priority
		{
			get
			{
				return priority;
			}
			set
			{
				priority = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Service
		/// </summary>
		public virtual Service Service
		{
			get
			{
				return service;
			}

			set
			{
				service = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// returns all bundles in the catalog as an array<BR/>
		/// <BR/>
		/// NOTE: not really a getter, it performs the creation of a new array each time this is called.
		/// </summary>
		public Bundle[] Bundles
		{
			get
			{
				// Copies into a new array under the lock, so callers may change the catalog while
				// walking the result.
				lock(bundles)
				{
					ArrayList results = new ArrayList();
					foreach(ArrayList versions in bundles.Values)
					{
						foreach(Bundle bundle in versions)
						{
							results.Add(bundle);
						}
					}
					return (Bundle[]) results.ToArray(typeof(Bundle));
				}
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.IsHidden
		/// </summary>
		public virtual bool IsHidden
		{
			get
			{
				return hidden;
			}

			set
			{
				hidden = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.IsExplorable
		/// </summary>
		public virtual bool IsExplorable
		{
			get
			{
				return explorable;
			}

			set
			{
				explorable = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.IsMandatory
		/// </summary>
		public virtual bool IsMandatory
		{
			get
			{
				return mandatory;
			}

			set
			{
				mandatory = value;
				OnChanged();
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.IsSubscribed
		/// </summary>
		public virtual bool IsSubscribed
		{
			get
			{
				return subscribed;
			}

			set
			{
				subscribed = value;
				OnChanged();								// fire off the changed event
			}
		}
		#endregion

		/// <summary>
		/// Handlers run on the thread that made the change, and in Add and Remove they run after
		/// the lock is released.
		/// </summary>
		public event EventHandler Changed;
		public event BundleHandler BundleAdded;
		public event BundleHandler BundleRemoved;

		protected void OnChanged()
		{
			// The null check skips the call when nobody has subscribed.
			if(Changed != null)
			{
				Changed(this, new EventArgs());
			}
		}

		#region Standard IDisposable methods
		/// <summary>
		/// @see System.IDisposable.Dispose()
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Take yourself off the Finalization queue 
			// to prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// @see System.IDisposable.Dispose(bool)
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if(!this.disposed)
			{
				// If disposing equals true, dispose all managed 
				// and unmanaged resources.
				if(disposing)
				{
					// Dispose all managed resources.
					foreach(ArrayList versions in bundles.Values)
					{
						// Each bundle drops its link back to this catalog; the catalog's own table
						// is left as it is.
						foreach(Bundle bundle in versions)
						{
							bundle.RemoveCatalog(this);
						}
					}
				}
			}
			// Set outside the check, so later calls to Dispose do nothing more.
			disposed = true;
		}
		
		/// <summary>
		/// @see System.Object.Finalize()
		/// </summary>
		~Catalog()
		{
			// Call Dispose with false.  Since we're in the
			// destructor call, the managed resources will be
			// disposed of anyway.
			Dispose(false);
		}	
		#endregion
		
		#region Bundle related methods
		/// <summary>
		/// Adds a bundle to this catalog (this is a general add that prevents duplication
		/// there can be more than one bundle with the same id but a different version, this will prevent that)
		/// </summary>
		/// <param name="bundle">should not be null</param>
		/// <param name="notify">if true, adds this catalog to the bundle as well</param>
		protected void Add(Bundle bundle, bool notify)
		{
			lock(bundles)
			{
				// The same id with a different version is allowed; only an exact id and version
				// pair counts as a duplicate.
				if(this.LookupBundleById(bundle.Id, bundle.Version) != null)
				{
					throw new ZenException(ZU.GettextCatalog.GetString("Bundle '{0}' already exists in catalog '{1}'"), bundle, Name);
				}
				
				// Bundles are grouped by id, one list entry per version, so a missing list means
				// this is the first version of that id.
				ArrayList versions = (ArrayList) bundles[bundle.Id];
				
				// if nobody else in the catalog has put this id in yet
				if(versions == null)
				{
					versions = new ArrayList();
					bundles[bundle.Id] = versions;
				}
				
				versions.Add(bundle);
			}
			
			// Runs outside the lock; notify is false when the bundle itself started the link,
			// which stops the two sides calling each other forever.
			if(notify)
			{
				bundle.AddCatalog(this);
			}
			
			if(BundleAdded != null)
			{
				BundleAdded(this, bundle);
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Add(Bundle, bool)
		/// </summary>
		public virtual void Add(Bundle bundle)
		{
			Add(bundle, true);
		}

		/// <summary>
		/// Removes a bundle from this catalog
		/// </summary>
		/// <param name="bundle">should not be null</param>
		/// <param name="notify">if true, removes this catalog from the bundle as well</param>
		protected void Remove(Bundle bundle, bool notify)
		{
			// Remove the bundle from this catalog
			lock(bundles)
			{
				// Removing a bundle that is not present is a silent no-op and raises no event.
				if(!HasBundle(bundle))
				{
					return;
				}
				
				ArrayList versions = (ArrayList) bundles[bundle.Id];
				
				if(versions == null)
				{
					return;
				}
				
				versions.Remove(bundle);
				// Empty lists are dropped so that the keys are only ids that still have at least
				// one bundle.
				if(versions.Count == 0)
				{
					bundles.Remove(bundle.Id);
				}
			}
			
			if(notify)
			{		
				// Remove the catalog from this bundle
				bundle.RemoveCatalog(this);
			}
			
			if(BundleRemoved != null)
			{
				BundleRemoved(this, bundle);
			}
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.Remove(Bundle, bool)
		/// </summary>
		public virtual void Remove(Bundle bundle)
		{
			Remove(bundle, true);
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.HasBundle(Bundle)
		/// </summary>
		public bool HasBundle(Bundle needle)
		{
			lock(bundles)
			{
				ArrayList versions = (ArrayList) bundles[needle.Id];
				
				if(versions == null)
				{
					return false;
				}
				
				// Contains goes by Bundle.Equals, so the match may be looser than the id and
				// version check in Add.
				return versions.Contains(needle);
			}
		}
		#endregion
		
		#region Lookup functions
		/// <summary>
		/// This will find the bundle with the given name from the catalog
		/// this is an important method because this is the only way (other than 
		/// the other version of this method) to find a bundle from a search based on a name
		/// </summary>
		/// <param name="name">the name to search for</param>
		/// <param name="version">the specific version to find (1,2,3)</param>
		/// <returns>
		/// null if no bundle with that name/version is in the catalog
		/// the single bundle with the version specified in the catalog 
		/// </returns>
		public Bundle LookupBundle(string name, int version)
		{
			// Loop through all bundles in the catalog
			// Look for ones with the same name and version
			lock(bundles)
			{
				foreach(ArrayList versions in bundles.Values)
				{
					foreach(Bundle bundle in versions)
					{
						// use the name if no displayName
						string bundleName = bundle.Name;
						// An empty or null DisplayName falls back to Name, so callers must search by
						// whichever of the two is shown.
						if(bundle.DisplayName != null && bundle.DisplayName != "")
						{
							bundleName = bundle.DisplayName;
						}
						if(bundleName == name && bundle.Version == version)
						{
							return bundle;
						}
					}
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// This will find the first bundle with the given name from the catalog
		/// this is an important method because this is the only way (other than 
		/// the other version of this method) to find a bundle from a search based on a name
		/// </summary>
		/// <param name="name">the name to search for</param>
		/// <returns>
		/// null if no bundle with that name is in the catalog
		/// the newest bundle with the name specified
		/// </returns>
		public Bundle LookupBundle(string name)
		{
			// Starting from 0 means bundles with version 0 or below are never returned.
			int version = 0;
			Bundle result = null;
			
			// Loop through all bundles in the catalog
			// Look for ones with the same name and a higher version
			lock(bundles)
			{
				foreach(ArrayList versions in bundles.Values)
				{
					foreach(Bundle bundle in versions)
					{
						// use the name if no displayName
						string bundleName = bundle.Name;
						if(bundle.DisplayName != null && bundle.DisplayName != "")
						{
							bundleName = bundle.DisplayName;
						}
						// Picks the highest version seen so far, stopping early at one marked
						// IsLatest; for example v2, v5 (latest) and v9 in that order returns v5.
						if(bundleName == name && bundle.Version > version)
						{
							version = bundle.Version;
							result = bundle;
							if(bundle.IsLatest)
							{
								return result;
							}
						}
					}
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.LookupBundleById(string, int);
		/// </summary>
		/// <returns>the bundle or null if not found</returns>
		public Bundle LookupBundleById(string id)
		{
			// Starting from 0 means versions 0 or below are never returned.
			int version = 0;
			Bundle result = null;
			
			lock(bundles)
			{
				// Bundles are stored as a list per id, one entry for each version
				ArrayList bundlesById = (ArrayList) bundles[id];
				
				if(bundlesById == null)
				{
					return null;
				}
				
				// If the bundle is present in more than one version, look through all the versions to find the highest version number
				foreach(Bundle bundle in bundlesById)
				{
					// A bundle marked IsLatest ends the search even if a higher version comes
					// later in the list.
					if(bundle.Id == id && bundle.Version > version)
					{
						version = bundle.Version;
						result = bundle;
						if(bundle.IsLatest)
						{
							// We found the latest version!  No need to continue searching...
							break;
						}
					}
				}
			}
			
			// Return the highest version of the bundle found in this catalog
			return result;
		}
		
		/// <summary>
		/// @see Novell.Talsario.Taldeto.Catalog.LookupBundleById(string);
		/// </summary>
		/// <returns>the bundle or null if not found</returns>
		public Bundle LookupBundleById(string id, int version)
		{
			lock(bundles)
			{
				// Bundles are stored as a list per id, one entry for each version
				ArrayList bundlesById = (ArrayList) bundles[id];
				
				if(bundlesById == null)
				{
					return null;
				}
				
				// Fetch the requested version of the bundle
				foreach(Bundle bundle in bundlesById)
				{
					// Only an exact version match is returned; there is no fallback to another
					// version.
					if(bundle.Id == id && bundle.Version == version)
					{
						return bundle;
					}
				}
			}
			// Return null because there is no instance of the requested bundle available
			return null;
		}
		#endregion
		
		/// <summary>
		/// This will just return a single instance of each abstract bundle in the catalog, no versions
		/// (eg. bundleA v2, bundleA v3 will return bundleA v3)
		/// </summary>
		/// <returns>an array of bundles (no repeated abstract bundles)</returns>
		public Bundle[] GetPublicBundles()
		{
			ArrayList list = new ArrayList();
			lock(bundles)
			{
				foreach(string currentId in bundles.Keys)
				{
					// Keys only exist for ids that have at least one bundle, but an entry can
					// still be null if every version is 0 or below.
					list.Add(LookupBundleById(currentId));
				}
			}
			return (Bundle[]) list.ToArray(typeof(Bundle));
		}
			
		#region Serialiser to serialise the contents of this class

		/// <summary>
		/// The instance in question is being serialised
		/// </summary>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Bump this and add a case to the deserialising constructor whenever the stored fields
			// change.
			info.AddValue("catalog-storage-version", 1);
			info.AddValue("id", id);
			info.AddValue("name", name);
			info.AddValue("display-name", displayName);
			info.AddValue("hidden", hidden);
			info.AddValue("explorable", explorable);
			info.AddValue("icon", icon);
			info.AddValue("priority", priority);
			info.AddValue("subscribed", subscribed);
			// The mandatory flag and the service are not stored, so they come back as false and
			// null after loading.
			// A synchronized table cannot be serialized on Mono, so a plain copy is stored.
			lock(bundles)
			{
				info.AddValue("bundles", new Hashtable(bundles));
			}
		}
		#endregion
	}
}
