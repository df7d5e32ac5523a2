using System;

namespace Novell.Talsario.Taldeto.Public
{
	/// <summary>
	/// Machine architectures as rpm names them. (Arch) (-1) stands for an unknown one.
	/// </summary>
	[Serializable]
	public enum Arch
	{
		noarch,
		i386,
		i486,
		i586,
		i686,
		athlon,
		x86_64,
		ppc,
		ppc64,
		s390,
		s390x,
		ia64,
		aarch64
	}

	public static class ArchUtility
	{
		public const Arch Unknown = (Arch) (-1);

		// For each system arch, the arches it runs, best first; noarch runs everywhere.
		static readonly Arch[][] compat = {
			new Arch[] { Arch.x86_64, Arch.athlon, Arch.i686, Arch.i586, Arch.i486, Arch.i386 },
			new Arch[] { Arch.athlon, Arch.i686, Arch.i586, Arch.i486, Arch.i386 },
			new Arch[] { Arch.i686, Arch.i586, Arch.i486, Arch.i386 },
			new Arch[] { Arch.i586, Arch.i486, Arch.i386 },
			new Arch[] { Arch.i486, Arch.i386 },
			new Arch[] { Arch.i386 },
			new Arch[] { Arch.ppc64, Arch.ppc },
			new Arch[] { Arch.ppc },
			new Arch[] { Arch.s390x, Arch.s390 },
			new Arch[] { Arch.s390 },
			new Arch[] { Arch.ia64, Arch.i686, Arch.i586, Arch.i486, Arch.i386 },
			new Arch[] { Arch.aarch64 }
		};

		/// <summary>
		/// The arch of an rpm name such as "x86_64" or "i686"; Unknown when there is none.
		/// </summary>
		public static Arch FromString (string s)
		{
			if (s == null)
				return Unknown;

			s = s.Trim ();
			if (s == "amd64")
				return Arch.x86_64;
			if (s == "arm64")
				return Arch.aarch64;

			foreach (Arch a in Enum.GetValues (typeof (Arch))) {
				if (String.Compare (a.ToString (), s, true) == 0)
					return a;
			}

			return Unknown;
		}

		public static string ToString (Arch a)
		{
			if (!Enum.IsDefined (typeof (Arch), a))
				return "unknown";

			return a.ToString ();
		}

		/// <summary>
		/// How well a package of arch pkg fits a system of arch system: -1 when it does not run
		/// there, 0 when it is the system's own arch, otherwise a score that is higher the closer
		/// the arch is to the system's (noarch scores lowest, 1).
		/// </summary>
		public static int GetCompatability (Arch system, Arch pkg)
		{
			if (pkg == system && pkg != Unknown)
				return 0;

			if (pkg == Arch.noarch)
				return 1;

			foreach (Arch[] list in compat) {
				if (list[0] != system)
					continue;

				int index = Array.IndexOf (list, pkg);
				return index < 0 ? -1 : list.Length - index + 1;
			}

			return -1;
		}
	}
}
