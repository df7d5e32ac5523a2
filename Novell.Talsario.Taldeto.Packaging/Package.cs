/*
 * Package adds download and file metadata (vendor, file name, size, importance, install-only flag)
 * to the shared resolvable fields. It gets its file list from Backend.Current on each read.
 * Subclasses fill the protected fields, call FixupName to mark 32-bit packages on 64-bit targets,
 * and call EmitFileNameChanged after changing the file name.
 */
using System;

using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	[Serializable]
	public abstract class Package: ResolvableBase, IComparable
	{
		protected string vendor;
		protected string filename;
		protected int fileSize;
		protected PackageImportance importance;
		protected bool installOnly;

		public abstract Progress Fetch ();
		
		public string Vendor
		{
			get { return vendor; }
		}

		public string FileName
		{
			get { return filename; }
		}

		public int FileSize
		{
			get { return fileSize; }
		}

		public PackageImportance Importance
		{
			get { return importance; }
		}

		public bool IsInstallOnly
		{
			get { return installOnly; }
			set { installOnly = value; }
		}

		public PackageFile [] Files
		{
			get { return Backend.Current.FileList (this); }
		}

		/// <summary>
		/// This event is emitted when this package's FileName property
		/// changes.
		/// </summary>
		public event EventHandler FileNameChanged;

		/// <summary>
		/// Identity is epoch, name, arch, version and release only, so records with different Id or
		/// Catalog still compare equal; the first field that differs returns false.
		/// </summary>
		public bool Equals (Package other)
		{
			if (other.Epoch != Epoch)
				return false;
			if (other.Name != Name)
				return false;
			if (other.Arch != Arch)
				return false;
			if (other.Version != Version)
				return false;
			if (other.Release != Release)
				return false;
			return true;
		}

		public override string ToString ()
		{
			// With name "foo", the result is "foo-" followed by the epoch/version/release text
			// from VersionToString.
			return String.Format ("{0}-{1}", name, VersionToString ());
		}

		public static string ImportanceToString (PackageImportance importance)
		{
			// ImportanceFromString is the inverse mapping; any unlisted value falls to "invalid",
			// which maps back to PackageImportance.Invalid.
			switch (importance) {
			case PackageImportance.Urgent:
				return "urgent";
			case PackageImportance.Suggested:
				return "suggested";
			case PackageImportance.Feature:
				return "feature";
			case PackageImportance.Minor:
				return "minor";
			default:
				return "invalid";
			}
		}

		public static PackageImportance ImportanceFromString (string importance)
		{
			switch (importance) {
			case "urgent":
				return PackageImportance.Urgent;
			case "suggested":
				return PackageImportance.Suggested;
			case "feature":
				return PackageImportance.Feature;
			case "minor":
				return PackageImportance.Minor;
			default:
				return PackageImportance.Invalid;
			}
		}

		protected void EmitFileNameChanged ()
		{
			// Raising the event with no subscribers would throw on the null delegate, so this
			// check is needed.
			if (FileNameChanged != null)
				FileNameChanged (this, new EventArgs ());
		}

		protected void FixupName ()
		{
			// On a ppc64 or x86_64 target with the matching vendor, a package whose arch is not
			// 64-bit or noarch gets "-32bit" added; an i686 "glibc" becomes "glibc-32bit", and the
			// EndsWith check stops a second call from adding it again.
			if (DaemonProperties.Target.Arch == Taldeto.Public.Arch.ppc64 ||
			    DaemonProperties.Target.Arch == Taldeto.Public.Arch.x86_64) {
				if (DaemonProperties.Target.Vendor == "Red Hat" &&
				    arch != Taldeto.Public.Arch.ppc64 &&
				    arch != Taldeto.Public.Arch.x86_64 &&
				    arch != Taldeto.Public.Arch.noarch &&
				    !name.EndsWith ("-32bit")) {
					name += "-32bit";
				}
			}
		}
	}
}
