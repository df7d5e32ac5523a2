using System;
using Mono.Unix;
using System.IO;

using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	/// <summary>
	/// Catalog of installed packages, rebuilt whenever the backend reports that the package
	/// database changed.
	/// </summary>
	[Serializable]
	public class SystemResolvableCatalog
		: ResolvableCatalog
	{
		public SystemResolvableCatalog ()
		{
			LoadInstalledPackages ();
			Backend.Current.InstalledPackagesChanged += delegate {
				LoadInstalledPackages ();
			};
		}

		static readonly string StampFile = "/var/lib/taldeto/installed-packages-stamp";

		/// <summary>
		/// A reload is needed when there is no stamp yet, or when the RPM database was written
		/// after the stamp was last touched.
		/// </summary>
		bool NeedReload ()
		{
			UnixFileInfo stamp = new UnixFileInfo (StampFile);
			if (!stamp.Exists)
				return true;

			// File's times, not UnixFileInfo's: Mono.Posix adds the nanoseconds of a time as if
			// they were microseconds, which turns the order of two close times around.
			return File.GetLastWriteTimeUtc ("/var/lib/rpm/Packages") > File.GetLastWriteTimeUtc (StampFile);
		}

		void WriteStamp ()
		{
			// Only the file's modification time matters. Opening it with Create truncates it and
			// updates that time.
			using (File.Open (StampFile, FileMode.Create)) {
			}
		}

		void LoadInstalledPackages ()
		{
			lock (this) {
				if (NeedReload ()) {
					// The stamp is written only after the backend has read the packages, so a
					// failure there leaves a reload pending.
					Backend.Current.GetInstalledPackages ();
					WriteStamp ();
				}

				list = SystemPackage.FromDatabase (BundleManager.SystemCatalog);

				OnChanged ();
			}
		}
	}
}
