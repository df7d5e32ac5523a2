/*
 * Keeps the system's installed bundles in a hidden catalog whose Id is fixed to "@system",
 * persisted to one file with BinaryFormatter. Restore reads that file back or starts an empty
 * catalog. Save writes the whole object over it. Add replaces any bundle with the same Id.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using log4net;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	
	[Serializable]
	public class SystemCatalog : Catalog {
		private static readonly ILog log = LogManager.GetLogger (typeof (SystemCatalog));
		
		private static readonly string CatalogPath = "/var/lib/taldeto/system-catalog";

		public SystemCatalog () : base (GettextCatalog.GetString ("system"), GettextCatalog.GetString ("System"))
		{
			Id = "@system";
			hidden = true;
		}

		/// <summary>
		/// Lets BinaryFormatter rebuild the catalog in Restore; the base constructor reads the
		/// saved state.
		/// </summary>
		public SystemCatalog (SerializationInfo info, StreamingContext context) : base (info, context)
		{
		}
		
		protected override void Dispose (bool disposing)
		{
			if (disposed)
				return; // catalog has been closed
			
			base.Dispose (disposing);
		}
		
		public override void Add (Bundle bundle)
		{			
			// Duplicate bundles can be created by forced installs
			// Simply remove the existing bundle
			Bundle conflict = LookupBundleById (bundle.Id);
			// Adding a bundle whose Id is already present removes the old entry first, so repeated
			// adds of one Id leave a single entry.
			if (conflict != null)
				Remove (conflict);

			Add (bundle, false);

			log.Info (String.Format ("Added bundle '{0}' to system catalog.", bundle));
		}

		public override void Remove (Bundle bundle)
		{
			Remove (bundle, false);
		}
		
		public void Save ()
		{
			log.Info (String.Format ("Saving system catalog containing {0} bundles", Bundles.Length));
			
			// FileMode.Create truncates the previous catalog before writing.
			using (FileStream stream = File.Open (CatalogPath, FileMode.Create))
			{
				BinaryFormatter formatter = new BinaryFormatter ();
				formatter.Serialize (stream, this);
			}
		}

		public static SystemCatalog Restore ()
		{
			if (!File.Exists (CatalogPath))
				return new SystemCatalog ();
			
			using (FileStream stream = File.Open (CatalogPath, FileMode.Open))
			{
				BinaryFormatter formatter = new BinaryFormatter ();
				
				try {
					SystemCatalog catalog = (SystemCatalog) formatter.Deserialize (stream);

					// Ensure that Id is correct
					catalog.Id = "@system";

					log.Info (String.Format ("Loaded system catalog containing {0} bundles", catalog.Bundles.Length));
					
					return catalog;
				} catch (Exception e) {
					// Any read or cast error is logged at info level and yields a fresh, empty
					// catalog. The file is left as it is.
					log.Info ("Failed to load system catalog: " + e);

					return new SystemCatalog ();
				}
			}
		}
	}
}
