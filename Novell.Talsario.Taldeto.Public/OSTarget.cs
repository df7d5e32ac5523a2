/*
 * Describes the daemon's operating system: name, architecture, vendor, primary role and SUSE
 * products. All of these are fixed at construction, and targets are compared by name alone.
 */
using System;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// The operating system the daemon runs on, as the management server names it. Two targets
	/// are equal when their names are.
	/// </summary>
	[Serializable]
	public class OSTarget
	{
		/// <summary>
		/// Has a null name and Unknown arch; because Equals compares only names, any target with a
		/// null name equals Empty.
		/// </summary>
		public static readonly OSTarget Empty = new OSTarget (null, ArchUtility.Unknown, null, null, null);

		string name;
		Arch arch;
		string vendor;
		string primaryRole;
		SUSEProduct[] products;

		public OSTarget (string name, Arch arch, string vendor, string primaryRole, SUSEProduct[] products)
		{
			this.name = name;
			this.arch = arch;
			this.vendor = vendor;
			this.primaryRole = primaryRole;
			this.products = products;
		}

		public string Name {
			get { return name; }
		}

		public Arch Arch {
			get { return arch; }
		}

		public string Vendor {
			get { return vendor; }
		}

		public string PrimaryRole {
			get { return primaryRole; }
		}

		public SUSEProduct[] SUSEProducts {
			get { return products; }
		}

		public override bool Equals (object o)
		{
			OSTarget other = o as OSTarget;
			// Arch, vendor, role and products are ignored, so two targets of the same name on
			// different arches are equal.
			return other != null && other.name == name;
		}

		public override int GetHashCode ()
		{
			return name == null ? 0 : name.GetHashCode ();
		}

		public override string ToString ()
		{
			return name;
		}
	}

	[Serializable]
	public struct SUSEProduct
	{
		public static readonly SUSEProduct Empty = new SUSEProduct ();

		public string Name;
		public string Version;
	}
}
