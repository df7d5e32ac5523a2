/*
 * Holds one history record: when it happened, the operation, the package name, the old and new
 * versions as ResolvableDep values, and the files involved. The parameterless constructor, used
 * when reading from the database, starts with empty Old and New deps that can be filled field by
 * field. The full constructor sets a side to null when its package is null. Files gives a copy, so
 * the file list changes only through AddFile and RemoveFile.
 */
using System;
using System.Collections;

using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class PackageHistoryEntry
	{
		private DateTime date;
		private PackageOperation op;
		private string name;
		private ArrayList files = new ArrayList ();
		ResolvableDep olddep = new ResolvableDep();
		ResolvableDep newdep = new ResolvableDep();

		public PackageHistoryEntry ()
		{
		}

		public PackageHistoryEntry (string name, PackageOperation op, DateTime date, Package oldPkg, Package newPkg)
		{
			this.name = name;
			this.date = date;
			this.op = op;
			// A null side means there is no package before or after the operation; AddEntry stores
			// it as epoch 0 and null strings.
			olddep = null;
			newdep = null;
			if (oldPkg != null)
				olddep = PackageToDep (oldPkg);
			if (newPkg != null)
				newdep = PackageToDep (newPkg);
		}

		/** Properties */
		public DateTime Date
		{
			get { return date; }
			set { date = value; }
		}

		public PackageOperation Operation
		{
			get { return op; }
			set { op = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public PackageHistoryFile[] Files
		{
			// Builds a new array on each call, so editing the result does not change the entry.
			get
			{ return (PackageHistoryFile []) this.files.ToArray (
						typeof (PackageHistoryFile));}
		}
		
		public ResolvableDep Old
		{
			get { return olddep; }
			set { olddep = value; }
		}

		public ResolvableDep New
		{
			get { return newdep; }
			set { newdep = value; }
		}

		public override string ToString ()
		{
			return string.Format ("{0}: operation={1}, old={2}, new={3}", Date,
					Operation, Old, New);
		}

		// Create a dep from a package
		private static ResolvableDep PackageToDep (Package pkg)
		{
			// Copies name, epoch, version, release and arch; Operation keeps the dep's default.
			ResolvableDep dep = new ResolvableDep ();
			dep.Name = pkg.Name;
			dep.Epoch = pkg.Epoch;
			dep.Version = pkg.Version;
			dep.Release = pkg.Release;
			dep.Arch = pkg.Arch;
			return dep;
		}

		/** Methods */
		/// <summary>
		/// Adds a new PackageHistoryFile entry to files array
		/// </summary>
		public void AddFile (PackageHistoryFile file)
		{
			files.Add (file);
		}

		/// <summary>
		/// Removes an entry from files array
		/// </summary>
		public void RemoveFile (PackageHistoryFile file)
		{
			// ArrayList.Remove drops only the first element that Equals the argument. For a
			// struct, that means every field must be equal.
			files.Remove (file);
		}
	}
}
