using System;
using System.Collections;

using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// Groups child progresses under one parent. While frozen, children can be added or removed and
	/// their messages and exceptions are held back; once started, child updates are copied into
	/// this progress.
	/// </summary>
	public class MultiProgress : Progress
	{
		Hashtable children;
		int numChildren;
		bool frozen;
		bool killChildren = true;

		string frozenMessage;
		Exception frozenException;
		
		public MultiProgress (string name) : base (name)
		{
			children = new Hashtable ();
			numChildren = 0;
			
			// MultiProgresses are frozen by default.  Call MultiProgress.Start
			// to thaw them out and get the ball rolling.
			Freeze ();
		}

		public Progress [] Children {
			get {
				lock (this) {
					// This colud be costly, but is hopefully atomic.
					Progress [] rv = new Progress[children.Values.Count];
					int index = 0;
									
					foreach (Progress p in children.Values) {
						rv [index++] = p;
					}

					return rv;
				}
			}
		}

		public bool KillChildren {
			get { return killChildren; }

			set {
				killChildren = value;
			}
		}

		/// <summary>
		/// Setting through the indexer never replaces an existing child, because Add ignores a key
		/// that is already present.
		/// </summary>
		public Progress this [string key] {
			get {
				return children [key] as Progress;
			}

			set {
				Add (key, value);
			}
		}

		/// <summary>
		/// A container with no children would never get a ChildStopped call, so it finishes as soon
		/// as it is started.
		/// </summary>
		public void Start ()
		{
			lock (this) {
				Thaw ();
				// Special case of a container with no children.
				if (numChildren == 0 && !IsStopped)
					Finish ();
			}
		}

		/// <summary>
		/// Passing the same progress object twice does not add it twice; a new GUID key is used
		/// only when the object is not already a child.
		/// </summary>
		public void Add (Progress progress)
		{
			if (!Contains (progress))
				Add (RandomKey (), progress);
		}
		
		public void Add (string key, Progress progress)
		{
			lock (this) {
				if (!frozen)
					throw new Novell.Talsario.Taldeto.Public.ZenException (GettextCatalog.GetString ("Children cannot be added or removed after a MultiProgress has been started."));

				if (children.ContainsKey (key))
					return;

				children [key] = progress;
				progress.Updated += new ProgressUpdate (ChildUpdated);
				progress.Stopped += new ProgressUpdate (ChildStopped);
				numChildren++;
			}
		}

		public void Remove (Progress progress)
		{
			lock (this) {
				if (!frozen)
					throw new Novell.Talsario.Taldeto.Public.ZenException (GettextCatalog.GetString ("Children cannot be added or removed after a MultiProgress has been started."));
				foreach (string k in children.Keys) {
					if (children [k] == progress) {
						children.Remove (k);
						progress.Updated -= new ProgressUpdate (ChildUpdated);
						progress.Stopped -= new ProgressUpdate (ChildStopped);
						numChildren--;
						break;
					}
				}
			}
		}

		public bool Contains (Progress progress)
		{
			return children.ContainsValue (progress);
		}


		/// <summary>
		/// While frozen, only the latest child message is kept; Thaw applies it and raises the
		/// event.
		/// </summary>
		void ChildUpdated (Progress progress)
		{
			lock (this) {
				if (frozen) {
					if (progress.Message != null) {
						frozenMessage = progress.Message;
					}
				} else {
					// The children update their messages but not ours.
					if (progress.Message != null) {
						message = progress.Message;
					}

					Update ();
					OnUpdated ();
				}
			}
		}

		/// <summary>
		/// Once this progress is stopped, later child stops are ignored so that Stopped is raised
		/// only once.
		/// </summary>
		void ChildStopped (Progress progress)
		{
			lock (this) {
				// No more work to do.
				if (IsStopped)
					return;

				if (frozen) {
					// The children update their messages but not ours.
					if (progress.Message != null) {
						frozenMessage = progress.Message;
					}
					if (progress.Exception != null) {
						frozenException = progress.Exception;
					}
				} else {
					// The children update their messages but not ours.
					if (progress.Message != null) {
						message = progress.Message;
					}
				
					if (progress.Exception != null) {
						exception = progress.Exception;
					}
					
					Update ();
					// Update decides whether all children are done. On stopping, it freezes first
					// so that no children can be added, aborts the rest on failure, then raises
					// Stopped.
					if (IsStopped) {
						Freeze ();
						KillBabies ();
						OnStopped ();
					}
				}
			}
		}

		/// <summary>
		/// Takes percent and status from the children: the mean of their percents; failed when
		/// one failed, else aborted when one was aborted, else succeeded when all succeeded, else
		/// running once work has started.
		/// </summary>
		void Update ()
		{
			if (numChildren == 0)
				return;

			double sum = 0;
			int done = 0;
			ProgressStatus stopped = ProgressStatus.Succeeded;
			foreach (Progress p in children.Values) {
				sum += p.Percent;
				if (p.Status == ProgressStatus.Failed)
					stopped = ProgressStatus.Failed;
				else if (p.Status == ProgressStatus.Aborted && stopped != ProgressStatus.Failed)
					stopped = ProgressStatus.Aborted;
				if (p.IsStopped)
					done++;
			}

			percent = sum / numChildren;
			if (stopped != ProgressStatus.Succeeded || done == numChildren) {
				status = stopped;
				if (status == ProgressStatus.Succeeded)
					percent = 100;
			} else if (status == ProgressStatus.NotStarted && (percent > 0 || done > 0)) {
				startTime = DateTime.Now;
				status = ProgressStatus.Running;
			}
		}

		/// <summary>
		/// Siblings are aborted only when this progress failed or was aborted, and only if
		/// KillChildren is set; a normal finish leaves them alone.
		/// </summary>
		void KillBabies ()
		{
			if (killChildren) {
				if (Status == ProgressStatus.Failed || Status == ProgressStatus.Aborted) {
					foreach (Progress p in children.Values) {
						p.Abort (GettextCatalog.GetString ("Parent failed/aborted"));
					}
				}
			}
		}

		/// <summary>
		/// Freezing before the base stop means child events that arrive during the stop are stored
		/// rather than applied.
		/// </summary>
		protected override void Stop (ProgressStatus status, string message)
		{
			lock (this) {	
				Freeze ();
				base.Stop (status, message);
				
				KillBabies ();
			}
		}

		void Freeze () {
			lock (this) {
				frozen = true;
			}
		}

		/// <summary>
		/// Pending child state is applied before Update, so the first event after Start reflects
		/// what children reported while frozen.
		/// </summary>
		void Thaw () {
			lock (this) {
				frozen = false;

				// Apply any pending changes from the children.
				if (frozenMessage != null) {
					message = frozenMessage;
					frozenMessage = null;
				}
				if (frozenException != null) {
					exception = frozenException;
					frozenException = null;
				}
			
				// Apply new state.
				Update ();

				if (IsStopped)
					OnStopped();
				else
					OnUpdated();
			}
		}

		string RandomKey ()
		{
			return Guid.NewGuid ().ToString ();
		}
	}
}
