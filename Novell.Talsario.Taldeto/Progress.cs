/*
 * Tracks one task's percent, message, status and timing, and notifies listeners through Started,
 * Updated and Stopped. Update clamps the percent, starts the progress on the first positive value
 * and derives an expected end time. Stop, reached through Finish, Abort or Fail, sets the final
 * status once and runs the Stopped handlers. WaitForStop blocks on the object's own monitor until
 * that stop, and Chain makes one progress mirror another.
 */
using System;
using System.Collections;
using System.Threading;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	public class Progress
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Progress));
		
		/// <summary>
		/// Stopped handlers are kept by hand so that late subscribers can be called at once and the
		/// list stays locked while handlers run.
		/// </summary>
		ArrayList stoppedHandlers;
		protected string name;
		protected double percent;
		protected string message;

		protected ProgressStatus status;

		// start/end times
		protected DateTime startTime = DateTime.MinValue;
		protected DateTime eta = DateTime.MinValue;

		protected TimeSpan remainingTime;
		protected Exception exception;
		
		protected int bytes;
		protected int totalBytes;
		
		/// <summary>
		/// Arbitrary values set through SetData; FileBundle stores each download's FileEntry here
		/// under "entry".
		/// </summary>
		Hashtable data;

		public Progress(string name)
		{
			stoppedHandlers = new ArrayList();
							
			this.name = name;
			this.status = ProgressStatus.NotStarted;
			this.percent = 0;
			this.data = new Hashtable();
		}

		/* Accessors */
		public string Name { get { return name; } }
		public double Percent { get { return percent; } }
		public string Message { get { return message; } }
		public ProgressStatus Status { get { return status; } }
		
		public DateTime StartTime { get { return startTime; } }
		public DateTime ExpectedTime { get { return eta; } }
		public TimeSpan RemainingTime { get { return remainingTime; } }
		
		public Exception Exception {
			get { return exception; }
		}

		public int ByteCount {
			get { return bytes; }
		}

		public int TotalBytes {
			get { return totalBytes; }
			set { totalBytes = value; }
		}
		
		public int BytesPerSecond {
			get
			{
				// Counts whole seconds since the start, so the rate is 0 during the first second;
				// 5000 bytes after 2.7 s gives t = 2 and a rate of 2500.
				int t = (int) (DateTime.Now - startTime).TotalSeconds;

				if (t == 0)
					return 0;
				
				return bytes / t;
			}
		}

		public bool IsStopped
		{
			get { return (status == ProgressStatus.Aborted  ||
						  status == ProgressStatus.Succeeded ||
					      status == ProgressStatus.Failed); }
		}
		
		
		/* Events */
        
		public event ProgressUpdate Started;
		public event ProgressUpdate Updated;
		
		public event ProgressUpdate Stopped {
			add
			{
				lock (stoppedHandlers)
				{
					stoppedHandlers.Add(value);

					// Subscribing after the stop runs the handler immediately, and the shared lock
					// keeps this from racing with OnStopped.
					if (IsStopped)
						value(this);
				}
			}
			remove { lock (stoppedHandlers) stoppedHandlers.Remove(value); }
		}


		/* Update, Event handlers */
		public void UpdateBytes(int bytes)
		{
			this.bytes = bytes;
			// Percent is derived only when the total is known; 512 of 2048 bytes gives 25.
			if (totalBytes > 0)
				Update(this.bytes/(double)totalBytes * 100.0);
		}
		
		protected void OnStarted()
		{
			try 
			{
				if (Started != null)
					Started(this);
			}
			catch (Exception except)
			{
				log.Info(string.Format("Unhandled exception in 'Started' handler: {0}", except));
			}
		}
			
		protected void OnUpdated() 
		{
			try {
				if (Updated != null)
					Updated(this);
			}
			catch (Exception except) {
				log.Info(string.Format("Unhandled exception in 'Updated' handler: {0}", except));
			}
		}

		protected void OnStopped() 
		{
			lock (stoppedHandlers)
			{
				// A throwing handler is logged, and the remaining handlers still run.
				foreach (ProgressUpdate handler in stoppedHandlers)
				{
					try
					{
						handler(this);
					}
					catch (Exception except)
					{
						log.Info(string.Format("Unhandled exception in 'Stopped' handler: {0}", except));
					}
				}
			}
			
			// Wakes every thread blocked in WaitForStop. Stop calls this while still holding the same
			// lock.
			lock (this)
			{
				Monitor.PulseAll(this);
			}
		}

		public void Update(double percent)
		{
			Update(percent, null);
		}

		public void Update(double percent, string message)
		{		
			this.percent = percent;
			this.message = message;
			
			if (this.percent > 100)
			{
				log.DebugFormat("Progress '{0}' got invalid percent value {1}", this, percent);
				this.percent = 100;
			}
			else if (this.percent < 0)
			{
				log.DebugFormat("Progress '{0}' got invalid percent value {1}", this, percent);
				this.percent = 0;
			}
			/* Compute the expected time stuff */
			if (this.percent > 0 && !IsStopped)
			{
				// The first value above zero sets the start time and the Running status and raises
				// Started. A percent of zero never starts the progress, nor does one after the stop.
				if (startTime == DateTime.MinValue)
				{
					startTime = DateTime.Now;
					status = ProgressStatus.Running;
					OnStarted();
				}
			
				// Projects the total duration from elapsed time over the fraction done: 10 s
				// elapsed at 25 % gives 40 s, so eta is the start plus 40 s and remainingTime is
				// 30 s.
				DateTime now = DateTime.Now;
				long position = (long) ((now.Ticks - startTime.Ticks) / (this.percent/100));
				eta = startTime.AddTicks(position);
				remainingTime = eta.Subtract(now);
			}

			OnUpdated();
		}

		protected virtual void Stop(ProgressStatus status, string message)
		{
			lock (this)
			{
				// Only the first Stop takes effect; later Finish, Abort or Fail calls leave status
				// and message unchanged.
				if (IsStopped)
					return;

				bool callevent = ! IsStopped;
				
				this.status = status;
				this.message = message;

				if (callevent)
					OnStopped();
			}
		}
		
		public void Finish()
		{
			percent = 100;
			Stop(ProgressStatus.Succeeded, null);
		}
		
		public void Abort(string message)
		{
			Stop(ProgressStatus.Aborted, message);
		}

		public void Fail(string message)
		{
			Fail(null, message);
		}
		
		public void Fail(Exception ex, string message)
		{
			exception = ex;
			Stop(ProgressStatus.Failed, message);
		}

		public object GetData(object key)
		{
			return data[key];
		}
		
		public void SetData(object key, object value)
		{
			data[key] = value;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", Name, Status);
		}

		public string GetError()
		{
			// Returns the full exception text only when an exception is set and the
			// log-exception-traces preference is on; otherwise it returns the stop message.
			if (exception != null && PreferenceManager.GetBoolean("log-exception-traces"))
			{
				return exception.ToString();
			}
			else
			{
				return message;
			}
		}

		public ProgressStatus WaitForStop()
		{
			// IsStopped is checked and Wait is entered under the same lock Stop holds, so a stop
			// cannot slip in between them and be missed.
			lock (this)
			{
				if (IsStopped)
					return Status;

				Monitor.Wait(this);
				return Status;
			}
		}

		public void Chain(Progress progress)
		{
			progress.Updated += ChainedUpdated;
			progress.Stopped += ChainedStopped;
		}

		private void ChainedUpdated(Progress progress)
		{
			Update(progress.Percent, progress.Message);
		}

		private void ChainedStopped(Progress progress)
		{
			// Copies percent, message and exception before stopping with the same status, so this
			// progress ends the way the chained one did.
			Update(progress.Percent, progress.Message);
			exception = progress.Exception;
			Stop(progress.Status, progress.Message);
		}		
	}
}
