/*
 * Compares and parses RPM-style versions, and watches the RPM package database file so it can
 * report changes to installed packages. CompareVersion orders two resolvables by name, then epoch,
 * then version, then release. Version and release go through Vercmp, which calls the native
 * rpmvercmp from librpm. The first time that library cannot be loaded, Vercmp switches a static
 * flag so every later call in the process uses the managed port. Each change to
 * /var/lib/rpm/Packages restarts a 30-second schedule, so OnInstalledPackagesChanged runs once, 30
 * seconds after the last change in a burst.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Scheduling;
using Mono.Unix;
using Mono.Unix.Native;

namespace Novell.Talsario.Taldeto.Packaging
{
	public abstract class RPMBackend
		: Backend
	{
		/// <summary>
		/// Shared by all instances. It turns false on the first DllNotFoundException and is never
		/// set back, so librpm is not probed again.
		/// </summary>
		private static bool useLibrpm = true;
		private static readonly ILog log = LogManager.GetLogger (typeof (RPMBackend)); 

		FileSystemWatcher watcher;
		/// <summary>
		/// Read by Changed without taking the lock. While true, change events are dropped rather
		/// than queued, so nothing is reloaded for changes made during that time.
		/// </summary>
		bool ignoring;
		/// <summary>
		/// The pending delayed reload, or null. It is replaced under lock(this) on every change
		/// event.
		/// </summary>
		SimpleSchedule delayedSchedule;

		protected RPMBackend ()
		{
			// Only the file named Packages in that directory is watched, and only its Changed
			// events are handled.
			watcher = new FileSystemWatcher ("/var/lib/rpm", "Packages");
			watcher.Changed += new FileSystemEventHandler (Changed);
			watcher.EnableRaisingEvents = true;
		}

		protected bool IgnoreChanges {
			get {
				return ignoring;
			}
			set {
				ignoring = value;
			}
		}

		[DllImport ("librpm", CharSet=CharSet.Ansi)]
		static extern int rpmvercmp (string a, string b);

		int Vercmp (string a, string b)
		{
			if (!useLibrpm)
				return VercmpManaged (a, b);

			int result;

			try {
				result = rpmvercmp (a, b);
			} catch (DllNotFoundException) {
				useLibrpm = false;
				log.Info ("Using managed vercmp");
				result = VercmpManaged (a, b);
			}

			return result;
		}

		/// <summary>
		/// Compares segment by segment: runs of letters or digits, with other characters acting as
		/// separators. A digit run is greater than a letter run, a longer number (after dropping
		/// leading zeros) is greater, and leftover text wins. For example, "1.10" vs "1.9" gives 1
		/// because segment "10" has two digits against one, and "1.0.1" vs "1.0" gives 1 because a
		/// still has text when b ends.
		/// </summary>
		int VercmpManaged (string a, string b)
		{
			if (a == b)
				return 0;

			int a_index = 0, a_end = a.Length;
			int b_index = 0, b_end = b.Length;
			bool segment_is_digit;

			while (a_index < a_end && b_index < b_end) {

				/* skip and non-alpha and non-numeric chars */
				while (a_index < a_end && !Char.IsLetterOrDigit (a, a_index))
					a_index++;
				while (b_index < b_end && !Char.IsLetterOrDigit (b, b_index))
					b_index++;

				// One side has only separators left, so the leftover check below decides.
				if (a_index == a_end || b_index == b_end)
					break;
				
				int a_end_seg = a_index, b_end_seg = b_index;
			
				/* segment is all digits? */
				if (Char.IsDigit (a, a_index)) {
					while (a_end_seg < a_end && Char.IsDigit (a, a_end_seg))
						a_end_seg++;
					while (b_end_seg < b_end && Char.IsDigit (b, b_end_seg))
						b_end_seg++;
					segment_is_digit = true;
				} else {
					while (a_end_seg < a_end && Char.IsLetter (a, a_end_seg))
						a_end_seg++;
					while (b_end_seg < b_end && Char.IsLetter (b, b_end_seg))
						b_end_seg++;
					segment_is_digit = false;
				}
			
				/* If b has no segment of the same class (alpha, numeric)
				   here, a numeric segment is newer than an alpha one */
				if (b_index == b_end_seg)
					return (segment_is_digit ? 1 : -1);

				// From here on, a_end_seg and b_end_seg hold segment lengths, not end positions.
				a_end_seg -= a_index;
				b_end_seg -= b_index;
			
				/* If we're a digit, compare as numbers. */
				if (segment_is_digit) {

					/* Trim leading 0s to ensure a reasonable compare.
					   The extra length check below then yields the correct
					   comparison without looking at the actual digits. */
					while (a_index < a_end && a[a_index] == '0') {
						a_index++;
						a_end_seg--;
					}
					while (b_index < b_end && b[b_index] == '0') {
						b_index++;
						b_end_seg--;
					}

					if (a_end_seg > b_end_seg)
						return 1;
					if (b_end_seg > a_end_seg)
						return -1;
				}

				// Only the sign of the result is meaningful. CompareOrdinal can return any
				// negative or positive number, and so can CompareVersion.
				int cmp = String.CompareOrdinal (a, a_index, b, b_index, Math.Max (a_end_seg, b_end_seg));
				if (cmp != 0)
					return cmp;

				a_index += a_end_seg;
				b_index += b_end_seg;
			}
	
			/* See which one is bigger, if any. */

			if (a_index == a_end && b_index == b_end)
				return 0;

			// Whichever string still has characters left is the newer one.
			return (a_index >= a_end ? -1 : 1);
		}

		/// <summary>
		/// Name is compared with String.Compare, and two null names count as equal. Epochs are
		/// subtracted, so epochs 2 and 0 return 2. The release is only compared when both releases
		/// are non-empty; if either is missing, equal versions compare as 0.
		/// </summary>
		public override int CompareVersion (IResolvable spec1, IResolvable spec2)
		{
			if (spec1 == null)
				throw new ArgumentException ("spec1");
			
			if (spec2 == null)
				throw new ArgumentException ("spec2");
		
			int res = 0;

			// Compare names
			if (spec1.Name != null || spec2.Name != null)
				res = String.Compare (spec1.Name, spec2.Name);
			
			// If names not not equal, we're done
			if (res != 0)
				return res;
			
			// Compare epochs
			res = spec1.Epoch - spec2.Epoch;
			
			// If epochs not equal, we're done
			if (res != 0)
				return res;

			// Compare versions
			res = Vercmp (spec1.Version, spec2.Version); 
			
			// If versions not equal, we're done
			if (res != 0)
				return res;

			// Compare releases
			if (spec1.Release != null && spec1.Release != "" &&
				spec2.Release != null && spec2.Release != "")
				res = Vercmp (spec1.Release, spec2.Release);
			
			return res;
		}

		/// <summary>
		/// For example, "1:2.3-4" gives epoch 1, version "2.3" and release "4". If the text before
		/// the colon is not a number, epoch stays 0 and the colon remains in the version. A leading
		/// ":" or "-" is not treated as a separator. The first dash splits the string, so "1.0-2-3"
		/// gives release "2-3". The method always returns true.
		/// </summary>
		public override bool ParseVersion (string input, out int epoch, out string version, out string release)
		{
			epoch = 0;
			
			int colon = input.IndexOf (':');
			if (colon > 0) {
				string epoch_str = input.Substring (0, colon);
				try {
					epoch = Convert.ToInt32 (epoch_str);
					input = input.Substring (colon + 1);
				} catch (Exception) { 
				}
			}

			int dash = input.IndexOf ('-');
			if (dash > 0) {
				version = input.Substring (0, dash);
				release = input.Substring (dash+1);
			} else {
				version = input;
				release = null;
			}
			
			return true;
		}


		/// <summary>
		/// Called from the watcher. Removing the old schedule before adding a new one means a burst
		/// of writes yields a single reload. The lock keeps the remove-and-replace step atomic
		/// between concurrent events.
		/// </summary>
		void Changed (object sender, FileSystemEventArgs e)
		{
			if (ignoring)
				return;
			
			lock (this) {
				if (delayedSchedule != null) {
					ScheduleManager.Instance.RemoveSchedule (delayedSchedule);
					delayedSchedule = null;
				}

				delayedSchedule = new SimpleSchedule ("Package DB changed delay");
				delayedSchedule.Triggered += delegate (object o, EventArgs args) {
					OnInstalledPackagesChanged ();
				};
				delayedSchedule.StartTime = DateTime.Now + TimeSpan.FromSeconds (30);
				ScheduleManager.Instance.AddSchedule (delayedSchedule);
			}
		}
	}
}
