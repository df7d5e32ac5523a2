/*
 * Exposes process-wide facts read on demand. RSS is read from /proc on every access, while the
 * architecture and runtime version are computed once and cached in static fields.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

using Mono.Unix;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	public class DaemonProperties {

		/// <summary>
		/// -1 marks a value not yet computed. The lock makes the first native lookup happen once
		/// across threads.
		/// </summary>
		static Arch arch = (Arch) (-1);

		[DllImport ("zmdutil", CharSet=CharSet.Ansi)]
		static extern IntPtr taldeto_get_arch ();

		static string monover;
		public static OSTarget Target;

		public static long RssSize {
			get { return ProcReader.GetRssSize (); }
		}

		public static Arch Arch {
			get {
				lock (typeof (DaemonProperties)) {
					if ((int) arch == -1) {
						arch = ArchUtility.FromString (
							UnixMarshal.PtrToStringUnix (taldeto_get_arch ()));
					}
				}

				return arch;
			}
		}

		public static string MonoVersion {
			get {
				// Unlocked, and cached only when found. On a runtime without Mono.Runtime it stays
				// null, and the lookup repeats on each call.
				if (monover == null) {
					Type t;
					t = Assembly.GetAssembly (typeof (String)).GetType ("Mono.Runtime", false);
					if (t != null) {
						MethodInfo m;
						m = t.GetMethod ("GetDisplayName",
							BindingFlags.NonPublic | BindingFlags.Static);
						if (m != null) {
							monover = (string) m.Invoke (null, null);
						}
					}
				}

				return monover;
			}
		}
	}
}
