/*
 * Keeps the process-wide list of bundle locks. The static constructor loads the list once from a
 * binary file, and each Add or Remove rewrites the whole file. A bundle counts as locked when any
 * stored lock matches it. Reading goes through a binder that admits only ArrayList, BundleLock and
 * object[]. Any failure while reading, including a missing file, starts with an empty list.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Principal;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto 
{
	public class BundleLockManager 
	{
		static ArrayList bundleLocks;
		static readonly string storageFile = "/var/lib/taldeto/bundlelocks";
		
		BundleLockManager () {}
		
		static BundleLockManager ()
		{
			bundleLocks = Restore ();
		}
		
		public static void Add (BundleLock bl) 
		{
			lock (bundleLocks) {
				// Contains compares with BundleLock.Equals, so a lock with the same patterns as a
				// stored one is neither added again nor saved.
				if (!bundleLocks.Contains (bl)) {
					bundleLocks.Add (bl);
					Save ();
				}
			}
		}
		
		public static void Remove (BundleLock bl) 
		{
			lock (bundleLocks) {
				bundleLocks.Remove (bl);
				Save ();
			}
		}
		
		public static BundleLock[] List () 
		{
			return (BundleLock[]) bundleLocks.ToArray (typeof (BundleLock));
		}
		
		public static bool BundleIsLocked (Bundle bundle) 
		{
			lock (bundleLocks) {
				foreach (BundleLock bl in bundleLocks) {
					if (bl.IsLocked (bundle))
						return true;
				}
			}
			return false;
		}
		
		private static ArrayList Restore ()
		{
			try {
				// FileMode.Open throws when the file does not exist; the catch turns that into an
				// empty list.
				using (FileStream stream = File.Open (storageFile, FileMode.Open)) {
					BinaryFormatter bf = new BinaryFormatter ();
					bf.Binder = new LockStorageBinder ();
					return (ArrayList) bf.Deserialize (stream);
				}
			} catch (Exception) {
				return new ArrayList ();
			}
		}

		private static void Save () 
		{
			if (!Directory.Exists (Path.GetDirectoryName (storageFile)))
				Directory.CreateDirectory (Path.GetDirectoryName (storageFile));
			
			// FileMode.Create truncates the file, so each save replaces the previous contents
			// entirely.
			using (FileStream stream = File.Open (storageFile, FileMode.Create)) {
				BinaryFormatter bf = new BinaryFormatter ();
				bf.Serialize (stream, bundleLocks);
			}
		}
		
		private class LockStorageBinder : SerializationBinder
		{
			public override Type BindToType (string assemblyName, string typeName)
			{
				if (typeName == typeof (ArrayList).FullName)
					return typeof (ArrayList);
				if (typeName == typeof (BundleLock).FullName)
					return typeof (BundleLock);
				if (typeName == typeof (object[]).FullName)
					return typeof (object[]);
				// Any other type name throws here, and Restore's catch then falls back to an empty
				// list.
				throw new SerializationException ("Unexpected type in bundle lock storage: " + typeName);
			}
		}
	}
}
