/*
 * Defines the abstract packaging backend. Version comparison and parsing, installed-package and
 * file queries, directory mounting, metadata parsing, dependency resolution and transactions are
 * all left to subclasses. The base class adds a shared instance field and a change event, which
 * any code can raise through OnInstalledPackagesChanged.
 */
using System;
using System.Runtime.CompilerServices;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public abstract class Backend
	{
		/// <summary>
		/// Single process-wide backend. It is a plain public field, so it stays null until some
		/// caller assigns it.
		/// </summary>
		public static Backend Current;
		
		private EventHandler eventHandler;

		public abstract int  CompareVersion (IResolvable a, IResolvable b);
		public abstract bool ParseVersion (string input, out int epoch, out string version, out string release);
		public abstract ResolvableCatalog GetInstalledPackages ();
		public abstract Package QueryFile (string file);
		public abstract Package[] FindFile (string file);
		public abstract PackageFile[] FileList (Package package);
		public abstract Package[] MountDirectory (Catalog catalog, string path, bool recursive);
		public abstract void ParseMetadata (string type, Type resolvableType, string uri, string path, Catalog catalog);
		public abstract void ServiceDelete (string path);
		
		public abstract ResolverResult  ResolveDependencies (IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals);
		public abstract ResolverResult  Verify ();

		public abstract TransactionProgress TransactionProgress ();
		public abstract void MediaChanged (TransactionProgress progress);

		public abstract void Transact (TransactionProgress progress, IResolvable[] installs, IResolvable[] upgrades, IResolvable[] removals, TransactionFlags flags);

		public abstract byte[] Dump ();

		public event EventHandler InstalledPackagesChanged {
			// Synchronized accessors lock the instance, so concurrent subscribe and unsubscribe
			// calls do not lose handlers.
			[MethodImpl (MethodImplOptions.Synchronized)]
 			add { eventHandler += value; }
			[MethodImpl (MethodImplOptions.Synchronized)]
			remove { eventHandler -= value; }
		}

		public void OnInstalledPackagesChanged ()
		{
			// Handlers receive this backend as sender and null, not EventArgs.Empty, as the
			// arguments.
			if (eventHandler != null)
				eventHandler (this, null);
		}

	}
}
