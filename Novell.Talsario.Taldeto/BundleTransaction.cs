/*
 * Queues bundles to remove and install, then runs the work on a new thread. Removals run first,
 * then installs. Each bundle has a pre-script step, a main step and a post-script step, and each
 * step has its own Progress inside one MultiProgress, followed by a final "Finishing" step.
 * Shutdown is blocked while the work runs. On success the system catalog is saved, summary
 * messages are logged, and history entries are appended unless the run is a dry run. On any
 * exception the catalog is still saved, the failing bundle's id is logged, and the whole progress
 * fails. Every AddInstall and AddRemoval has to happen before Begin.
 */
using System;
using System.Collections;
using System.Security.Principal;
using System.Threading;
using log4net;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto
{
	internal class BundleTransaction
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger (typeof(BundleTransaction));
		private struct BundleData {
			public Bundle Bundle;
			public Progress TransactionProgress, PreScriptProgress, PostScriptProgress;
			public BundleData (Bundle bundle, Progress transProgress, Progress preProgress, Progress postProgress) {
				Bundle = bundle;
				TransactionProgress = transProgress;
				PreScriptProgress = preProgress;
				PostScriptProgress = postProgress;
			}
		}
		private ArrayList installs, removals;
		private MultiProgress transactionProgress;
		private Progress finalProgress = null;
		private SystemCatalog system;
		private BundleTransactionFlags flags;
		private IPrincipal principal;
		
		public BundleTransaction (SystemCatalog system)
		{
			this.system = system;
			// The principal is captured on the thread that creates the transaction. It is set
			// again on the worker thread, so the work and the history entries carry the requesting
			// identity.
			this.principal = IdentityManager.Instance.CurrentPrincipal;
			installs = new ArrayList ();
			removals = new ArrayList ();
			transactionProgress = new MultiProgress (GettextCatalog.GetString ("Transacting Bundles"));
			finalProgress = new Progress (GettextCatalog.GetString ("Finishing"));
			// The finishing step is added before any bundle's steps. It is finished only after
			// every bundle has succeeded and the catalog has been saved.
			transactionProgress.Add (finalProgress);
		}
		
		public Progress TransactionProgress { get { return transactionProgress; } }
		
		public BundleTransactionFlags Flags {
			get { return flags; }
			set { flags = value; }
		}
		
		public void AddInstall (Bundle bundle)
		{
			BundleData data = new BundleData (bundle, 
				new Progress (String.Format (GettextCatalog.GetString ("Installing '{0}'"), 
				bundle.Name)), new Progress (String.Format (
				GettextCatalog.GetString ("Executing prescripts for '{0}'"), bundle.Name)),
				new Progress (String.Format (GettextCatalog.GetString ("Executing postscripts for '{0}'"), bundle.Name)));
			// Each queued bundle adds three child progresses, all of which must finish for the
			// MultiProgress to complete.
			transactionProgress.Add (data.TransactionProgress);
			transactionProgress.Add (data.PreScriptProgress);
			transactionProgress.Add (data.PostScriptProgress);
			installs.Add (data);
		}
		
		public void AddRemoval (Bundle bundle)
		{
			BundleData data = new BundleData (bundle, 
				new Progress (String.Format (GettextCatalog.GetString ("Removing '{0}'"), 
				bundle.Name)), new Progress (String.Format (
				GettextCatalog.GetString ("Executing prescripts for '{0}'"), bundle.Name)),
				new Progress (String.Format (GettextCatalog.GetString ("Executing postscripts for '{0}'"), bundle.Name)));
			transactionProgress.Add (data.TransactionProgress);
			transactionProgress.Add (data.PreScriptProgress);
			transactionProgress.Add (data.PostScriptProgress);
			removals.Add (data);
		}
		
		public void Begin ()
		{
			// Only installs are checked for preparation. The check throws before the progress
			// starts or the thread is created, so nothing is run.
			foreach (BundleData data in installs)
				if (!data.Bundle.IsPrepared)
					throw new ZenException (GettextCatalog.GetString ("Bundle '{0}' is not prepared."),
						data.Bundle.Name);
			
			transactionProgress.Start ();
			
			// Begin returns as soon as the thread starts; callers follow TransactionProgress to
			// see the outcome.
			StartTransactionThread ();
		}
		
		private void TransactBundles ()
		{
			Thread.CurrentPrincipal = principal;
			// Each id holds the bundle currently in work and is reset to null after that bundle
			// succeeds. In the catch, a non-null id therefore names the bundle that failed.
			string removingId = null, installingId = null;
			string idSuffix = "";
			bool dryRun = (flags & BundleTransactionFlags.DryRun) == BundleTransactionFlags.DryRun;
			if (dryRun)
				idSuffix = "_DRYRUN";
			try {
				ShutdownManager.Block ();
				log.Info (String.Format (
					"Beginning bundle transaction: {0} installs, {1} removals.", installs.Count,
					removals.Count));
				// Execute removal of bundles
				ArrayList removeIds = new ArrayList ();
				ArrayList installIds = new ArrayList ();
				foreach (BundleData data in removals) {
					removingId = data.Bundle.Id;
					// Removal acts on the installed bundle found in the system catalog by id and
					// version. A missing bundle throws, even in a dry run, because the lookup
					// comes before the dry-run check.
					Bundle toRemove = system.LookupBundleById (data.Bundle.Id, data.Bundle.Version);
					if (toRemove == null)
						throw new ZenException (GettextCatalog.GetString ("No bundle with id '{0}' and version '{1}' was found"), 
							data.Bundle.Id, data.Bundle.Version);
					// A dry run marks all three steps done and records the id, so the summary
					// message is still produced, tagged with the _DRYRUN suffix.
					if (dryRun) {
						SkipSteps (data);
						removeIds.Add (removingId);
						removingId = null;
						continue;
					}
					
					log.Info ("Executing premove scripts for " + toRemove);
					toRemove.ExecuteScripts (BundleScriptType.PreRemove);
					data.PreScriptProgress.Finish ();
					log.Info ("Removing " + toRemove);
					toRemove.Remove (data.TransactionProgress, flags);
					// A failed step is thrown, so the catch below saves the catalog and logs the
					// failure as for an exception; the step's progress already reports it.
					if (data.TransactionProgress.Status != ProgressStatus.Succeeded)
						throw new ZenException (data.TransactionProgress.Message);
					log.Info ("Executing postremove scripts for " + toRemove);
					toRemove.ExecuteScripts (BundleScriptType.PostRemove);
					data.PostScriptProgress.Finish ();
					removeIds.Add (removingId);
					removingId = null;
					log.Info (String.Format ("Removed '{0}'", toRemove));
				}
				
                // Execute install of bundles
				foreach (BundleData data in installs) {
					installingId = data.Bundle.Id;
					if (dryRun) {
						SkipSteps (data);
						installIds.Add (installingId);
						installingId = null;
						continue;
					}
					// No need to reinstall a bundle because it needs to be repaired.
					if (data.Bundle.Status != BundleStatus.Corrupt) {
						log.Info ("Executing preinstall scripts for " + data.Bundle);
						data.Bundle.ExecuteScripts (BundleScriptType.PreInstall);
					}
					data.PreScriptProgress.Finish ();
					log.Info ("Installing " + data.Bundle);
					// Install reports its outcome through the progress object, which is checked on
					// the next line.
					data.Bundle.Install (data.TransactionProgress, flags);
					if (data.TransactionProgress.Status != ProgressStatus.Succeeded)
						throw new ZenException (data.TransactionProgress.Message);
					if (data.Bundle.Status != BundleStatus.Corrupt) {
						log.Info ("Executing postinstall scripts for " + data.Bundle);
						data.Bundle.ExecuteScripts (BundleScriptType.PostInstall);
					}
					data.PostScriptProgress.Finish ();
					installIds.Add (installingId);
					installingId = null;
					log.Info (String.Format ("Installed '{0}'", data.Bundle));
				}
				
				// The catalog is saved once, after every removal and install has succeeded.
				system.Save ();
				finalProgress.Finish ();
				
				// Log messages on what bundles got installed and removed
                if (removeIds.Count > 0) {
					LogMessage removeMessage
					    = new LogMessage ("Novell.Talsario.Taldeto.BUNDLES_REMOVED" + idSuffix);
					removeMessage.RelatedGuids = (string[]) removeIds.ToArray (typeof (string));
					log.Info (removeMessage);
				}	
                if (installIds.Count > 0) {
					LogMessage installMessage
					    = new LogMessage ("Novell.Talsario.Taldeto.BUNDLES_INSTALLED" + idSuffix);
					installMessage.RelatedGuids = (string[]) installIds.ToArray (typeof (string));
					log.Info (installMessage);
				}
				// The history records every queued bundle, and is written only when all of them
				// succeeded and the transaction was not a dry run.
				if (!dryRun)
					UpdateLog ();
			} catch (Exception e) {
				try {
					system.Save ();
				} catch {}
				// Only one error message is logged. A failed removal wins over an install, because
				// removals run first. When the failure comes after both loops, such as a failed
				// save, both ids are null and no per-bundle message is logged.
				if (removingId != null) {
					LogMessage removeMessage = new LogMessage ("Novell.Talsario.Taldeto.BUNDLE_REMOVE_ERROR" + idSuffix);
					removeMessage.RelatedGuids = new string [] { removingId };
					log.Error (removeMessage);
				}
				else if (installingId != null) {
					LogMessage installMessage = new LogMessage ("Novell.Talsario.Taldeto.BUNDLE_INSTALL_ERROR" + idSuffix);
					installMessage.RelatedGuids = new string [] { installingId };
					log.Error (installMessage, e);
				}
				
				// The failure is reported on the whole MultiProgress, not just on the step that
				// failed.
				transactionProgress.Fail (e, "Bundle transaction failed: " + e.Message);
			} finally {
				// Runs on every path, so the shutdown block taken at the start is always released.
				ShutdownManager.Allow ();
			}
			
			log.Info ("Bundle transaction ended.");
		}
		
		/// <summary>
		/// A dry run finishes each step of a bundle without running its scripts or changing it.
		/// </summary>
		private void SkipSteps (BundleData data)
		{
			data.PreScriptProgress.Finish ();
			data.TransactionProgress.Finish ();
			data.PostScriptProgress.Finish ();
		}
		
		/// <summary>
		/// Installs are listed before removals. Every entry goes into a single Write call, so the
		/// entries are appended together under one lock and one file open. A null identity name
		/// becomes an empty user in each entry.
		/// </summary>
		protected void UpdateLog ()
		{
			ArrayList logEntries = new ArrayList ();
			foreach (BundleData data in installs) {
				BundleSpec spec = new BundleSpec (data.Bundle.Name, data.Bundle.Version);
				logEntries.Add (BundleLogEntry.Install (principal.Identity.Name, spec));
			}
			foreach (BundleData data in removals) {
				BundleSpec spec = new BundleSpec (data.Bundle.Name, data.Bundle.Version);
				logEntries.Add (BundleLogEntry.Removal (principal.Identity.Name, spec));				
			}
            
			BundleLog.Instance.Write ((BundleLogEntry [])logEntries.ToArray(typeof (BundleLogEntry)));
		}
		
		private void StartTransactionThread ()
		{
			// The transaction body runs on its own thread, so exceptions thrown there reach the
			// catch in TransactBundles and do not reach the caller of Begin.
			Thread thread = new Thread (new ThreadStart (TransactBundles));
			thread.Start ();
		}
	}
	
}
