/*
 * Base for commands that change the system. ResolveDeps resolves the requested installs and
 * removals through the package manager and rejects a failed or empty plan. Transact then lists the
 * planned installs, upgrades and removals, asks for confirmation and license acceptance, and
 * builds the transaction with download-only or dry-run flags. It renders download progress first
 * and transaction progress after it. The transaction field is shared with Terminate, which uses it
 * to cancel work when a signal arrives.
 */
using System;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging;
using Novell.Talsario.Taldeto.Packaging.Public;
using Mono.Unix.Native;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Text.RegularExpressions;
using Novell.Talsario.Utility;
using Convert = System.Convert;
using ResolverInfo = Novell.Talsario.Taldeto.Packaging.Public.ResolverInfo;

namespace Novell.Talsario.Rug {
	[Hidden]
	internal class TransactionCommand : PackageCommand
	{
		[Option("Only do a dryrun", 'N', "dry-run")]
		public bool dryrun = false;

		[Option("Always require confirmation", 'i', "confirm")]
		public bool confirm = false;

		[Option("Don't require confirmation", 'y', "no-confirm")]
		public bool noConfirm = false;

		/// <summary>
		/// Set by the six-argument Transact once the transaction is created and cleared after its
		/// progress has been rendered, so Terminate can tell whether there is work to cancel.
		/// </summary>
		protected ITransaction transaction;

		public TransactionCommand() {}

		/// <summary>
		/// Returns true when any resolved item carries non-null Details, whether it removes or not.
		/// A plan whose items all have null Details proceeds without a prompt unless -i is given.
		/// </summary>
		public static bool NeedConfirm(ResolverInfo resolver)
		{
			int installs = 0;
			int removals = 0;

			foreach (ResolvedItemInfo item in resolver.Items) {
				if (item.Type != ResolvedItemType.Remove && item.Details != null)
					installs++;
				else if (item.Type == ResolvedItemType.Remove
					&& item.Details != null)
					removals++;
			}

			return installs > 0 || removals > 0;
		}

		public override void Terminate(Signum sig)
		{
			if (transaction != null) {
				// Cancellation depends on phase: a download still in progress is aborted, a
				// transaction waiting on a media change is aborted, and a transaction otherwise
				// still running is left to finish; base.Terminate runs in every case.
				if (!ProgressRenderer.IsStopped(transaction.DownloadProgress.Status)) {
					Console.WriteLine(GetString("Cancelling download"));
					transaction.Abort();
				} else if (transaction.TransactionProgress.MediaChangeRequired) {
					transaction.Abort();
					Console.WriteLine(GetString("Transaction cancelled"));
				} else if (!ProgressRenderer.IsStopped(transaction.TransactionProgress.Status)) {
					Console.WriteLine(GetString("Can't cancel transaction, it will finish in background"));
				}
			}

			base.Terminate(sig);
		}

		protected ResolverInfo ResolveDeps(IPackageManager pm, ResolvableInfo[] installs,
				ResolvableInfo[] removals)
		{
			if (Rug.Debug) {
				foreach (ResolvableInfo i in installs) {
					Console.WriteLine(GetString("Resolving install '{0}'"), i);
				}
				foreach (ResolvableInfo r in removals) {
					Console.WriteLine(GetString("Resolving removal '{0}'"), r);
				}
			}

			Console.WriteLine(GetString("Resolving Dependencies..."));
			Console.WriteLine();

			// The middle argument is always an empty array here; the result must both succeed and
			// contain at least one item before it is returned.
			ResolverInfo resolver = pm.ResolveDependencies(installs, new ResolvableInfo[0],
					removals);

			if (!resolver.IsSuccess) {
				Command.Error(GetString("Dependency resolution failed:\n") 
						+ resolver.FailureInfo);
			}
		
			if (resolver.Items.Length == 0) {
				Command.Error(GetString("No actions to perform."));
			}
			
			return resolver;
		}
		
		/// <summary>
		/// Install names are looked up with FindPackage (allowUnsubscribed, false) and removal
		/// names with FindPackageOnSystem, then the other overload does the resolving.
		/// </summary>
		protected ResolverInfo ResolveDeps(string[] installs, string[] removals,
				bool allowUnsubscribed)
		{
			PackageInfo[] install_packages, removal_packages;
			if (installs.Length > 0) {
				ArrayList list = new ArrayList ();
				foreach (string install in installs) {
					list.AddRange (FindPackage (install, allowUnsubscribed, false));
				}
				install_packages = (PackageInfo[]) list.ToArray (typeof (PackageInfo));
			} else {
				install_packages = new PackageInfo[0];
			}
			
			if (removals.Length > 0) {
				ArrayList list = new ArrayList ();
				foreach (string name in removals) {
					PackageInfo[] packages = FindPackageOnSystem(name);
					if (packages.Length < 1) {
						Command.Error(GetString("Unable to find package '{0}'"), name);
					} else {
						list.AddRange(packages);
					}
				}
				removal_packages = (PackageInfo[]) list.ToArray (typeof (PackageInfo));
			} else {
				removal_packages = new PackageInfo[0];
			}
			
			// With both lists empty the command exits with code 1 before any resolution is
			// attempted.
			if (install_packages.Length == 0 && removal_packages.Length == 0) {
				Console.WriteLine("No packages found.");
				Command.Exit(1);
			}

			return ResolveDeps(PackageManager, install_packages, removal_packages);
		}

		protected void Transact(IPackageManager pm, ResolverInfo resolver,
				ResolvableInfo[] installs, ResolvableInfo[] upgrades,
				ResolvableInfo[] removals, bool downloadOnly)
		{
			int total_size = 0;

			// Each section is gated on its array's length but lists entries drawn from
			// resolver.Items by type, each followed by its Details lines indented four spaces.
			if (installs.Length > 0) {
				if (downloadOnly) {
					Console.WriteLine(GetString("The following packages will be downloaded:"));
				} else {
					Console.WriteLine(GetString("The following packages will be installed:"));
				}
				foreach (ResolvedItemInfo info in resolver.Items) {
					if (info.Type == ResolvedItemType.Install) {
						Console.WriteLine("  " + info.Resolvable);
						if (info.Details != null) {
							foreach (string detail in info.Details) {
								Console.WriteLine("    " + detail);
							}
						}
					}
				}
				Console.WriteLine();
			}
			if (upgrades.Length > 0) {
				Console.WriteLine(GetString("The following packages will be upgraded:"));
				foreach (ResolvedItemInfo info in resolver.Items) {
					if (info.Type == ResolvedItemType.Upgrade) {
						// An upgrade shows the first installed package of the same name and the
						// new resolvable as 'old -> new'; with no installed match only the new one
						// is shown.
						PackageInfo[] installed_packages =
							FindPackageOnSystem(info.Resolvable.Name);
						if (installed_packages != null && installed_packages.Length > 0) {
							Console.WriteLine("  {0} -> {1}",
								installed_packages[0],
								info.Resolvable);
						} else {
							Console.WriteLine("  {0}", info.Resolvable);
						}
						if (info.Details != null) {
							foreach (string detail in info.Details) {
								Console.WriteLine("    " + detail);
							}
						}
					}
				}
				Console.WriteLine();
			}
			if (removals.Length > 0) {
				Console.WriteLine(GetString("The following packages will be removed:"));
				foreach (ResolvedItemInfo info in resolver.Items) {
					if (info.Type == ResolvedItemType.Remove) {
						Console.WriteLine("  " + info.Resolvable);
						if (info.Details != null) {
							foreach (string detail in info.Details) {
								Console.WriteLine("    " + detail);
							}
						}
					}
				}
				Console.WriteLine();
			}
			if (total_size > 0) {
				Console.WriteLine(GetString("Total download size is {0}"), Rug.FormatBytes(total_size));
				Console.WriteLine();
			}
			// --no-confirm overrides --confirm. The answer is lower-cased and compared with the
			// localised 'y', and end of input (null) cancels without starting anything.
			if (!noConfirm && (confirm || NeedConfirm(resolver))) {
				string y = GetString("y");
				Console.Write(GetString("Proceed with transaction? ({0}/N) "), y);
				string ans = Console.ReadLine();
				if (ans == null || ans.ToLower () != y) {
					Console.WriteLine(GetString("Transaction Cancelled."));
					return;
				}
			}

			// Every install or upgrade carrying a license must be accepted before anything starts;
			// one refusal exits with code 1.
			foreach (ResolvedItemInfo info in resolver.Items) {
				if (info.Type == ResolvedItemType.Install
					|| info.Type == ResolvedItemType.Upgrade) {
					if (info.Resolvable.License != null
						&& !ConfirmLicense(info.Resolvable.License)) {
						Console.WriteLine(GetString("You must agree to the license before installing this software"));
						Command.Exit(1);
					}
				}
			}
			
			TransactionFlags flags = TransactionFlags.None;
			if (downloadOnly)
				flags = TransactionFlags.DownloadOnly;
			else if (dryrun)
				flags = TransactionFlags.DryRun;

			transaction = pm.Transact(installs, upgrades, removals, flags);

			transaction.Start();

			// Download progress is rendered first; only a successful download goes on to render
			// the transaction phase.
			ProgressStatus status = ProgressRenderer.Render(transaction.DownloadProgress);

			if (status != ProgressStatus.Succeeded) {
				Console.WriteLine(GetString("Download failed: ") + transaction.DownloadProgress.Message);
				return;
			}

			status = ProgressRenderer.RenderTransaction(transaction);

			if (status == ProgressStatus.Succeeded) {
				Console.WriteLine(GetString("Transaction Finished"));
			} else {
				Console.WriteLine(GetString("Transaction failed: ") + transaction.TransactionProgress.Message);
			}
			
			transaction = null;
		}

		protected void Transact(IPackageManager pm, ResolverInfo resolver, bool downloadOnly)
		{
			// Splits the resolver's items into three lists by item type so the six-argument
			// overload gets matching arrays; items of any other type go in no list.
			ArrayList installs = new ArrayList();
			ArrayList upgrades = new ArrayList();
			ArrayList removals = new ArrayList();

			foreach (ResolvedItemInfo info in resolver.Items) {
				switch (info.Type) {
					case ResolvedItemType.Install:
						installs.Add(info.Resolvable);
						break;
					case ResolvedItemType.Upgrade:
						upgrades.Add(info.Resolvable);
						break;
					case ResolvedItemType.Remove:
						removals.Add(info.Resolvable);
						break;
				}
			}

			Transact(pm, resolver, (ResolvableInfo[]) installs.ToArray(typeof (ResolvableInfo)),
					(ResolvableInfo[]) upgrades.ToArray(typeof (ResolvableInfo)),
					(ResolvableInfo[]) removals.ToArray(typeof (ResolvableInfo)),
					downloadOnly);
		}

		private bool ConfirmLicense(string license)
		{
			// The license is written to a temp file with markup tags stripped, then paged with
			// /bin/more. The lazy pattern removes each tag on its own, so '<b>Terms</b>' becomes
			// 'Terms'. The finally block deletes the file even if writing or paging throws.
			string tempfile = Path.GetTempFileName();
			try	{
				Regex tag_pattern = new Regex("<.*?>");
				using (StreamWriter writer = new StreamWriter(tempfile)) {
					writer.Write(tag_pattern.Replace(license, ""));
				}
				Process p = Process.Start("/bin/more", tempfile);
				p.WaitForExit();
			} finally {
				File.Delete(tempfile);
			}

			Console.WriteLine("\nDo you accept the license? [y/N]");

			// Case-insensitive: 'y' or 'yes' accepts, and 'n' or 'no' refuses. An empty line or
			// end of input also refuses, and anything else repeats the prompt.
			while (true) {
				string ans = Console.ReadLine();
				if (ans == null || ans == String.Empty) {
					return false;
				}

				ans = ans.ToLower();
				if (ans == "y" || ans == "yes") {
					return true;
				} else if (ans == "n" || ans == "no") {
					return false;
				} else {
					Console.WriteLine( "Please enter 'y' or 'n'");
				}
			}
		}
	}
}
