using System;
using System.Collections;
using System.Threading;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// Runs work items on background threads. A thread is started for an item when no thread is
	/// idle and fewer than MaxThreads run (MaxThreads 0 or less means no limit); otherwise the
	/// item waits in the queue. Idle threads above the minimum end after a while.
	/// </summary>
	public class ZenThreadPool
	{
		static ZenThreadPool shared = new ZenThreadPool (0, 0);

		static readonly TimeSpan IdleTime = TimeSpan.FromSeconds (30);

		Queue queue = new Queue ();
		int minThreads;
		int maxThreads;
		int threads;
		int idle;

		public ZenThreadPool (int min, int max)
		{
			minThreads = min;
			maxThreads = max;
		}

		public static ZenThreadPool SharedPool {
			get { return shared; }
		}

		public int MaxThreads {
			get { return maxThreads; }
			set {
				lock (queue) {
					maxThreads = value;
					StartThreads ();
				}
			}
		}

		public void RunThread (ThreadStart start)
		{
			Enqueue (new ZenThread (start, null, null));
		}

		public void RunThread (WaitCallback callback, object state)
		{
			Enqueue (new ZenThread (null, callback, state));
		}

		void Enqueue (ZenThread item)
		{
			lock (queue) {
				queue.Enqueue (item);
				if (idle > 0)
					Monitor.Pulse (queue);
				else
					StartThreads ();
			}
		}

		// Called with the queue locked, so the threads started here cannot take an item yet;
		// they are counted so that each waiting item gets one thread.
		void StartThreads ()
		{
			for (int started = 0; queue.Count > idle + started && (maxThreads <= 0 || threads < maxThreads); started++) {
				threads++;
				Thread t = new Thread (new ThreadStart (Work));
				t.IsBackground = true;
				t.Name = "ZenThread";
				t.Start ();
				PoolLog.Debug ("Started pool thread {0} of {1}", threads, maxThreads);
			}
		}

		void Work ()
		{
			while (true) {
				ZenThread item;

				lock (queue) {
					while (queue.Count == 0) {
						idle++;
						bool signalled = Monitor.Wait (queue, IdleTime);
						idle--;
						if (!signalled && queue.Count == 0 && threads > minThreads) {
							threads--;
							return;
						}
					}

					// The limit may have been lowered while this thread ran.
					if (maxThreads > 0 && threads > maxThreads) {
						threads--;
						Monitor.Pulse (queue);
						return;
					}

					item = (ZenThread) queue.Dequeue ();
				}

				item.Run ();
			}
		}
	}

	/// <summary>
	/// One work item of a ZenThreadPool. An exception from the item is logged and ends only the
	/// item, not the pool thread.
	/// </summary>
	public class ZenThread
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger (typeof (ZenThread));

		ThreadStart start;
		WaitCallback callback;
		object state;

		internal ZenThread (ThreadStart start, WaitCallback callback, object state)
		{
			this.start = start;
			this.callback = callback;
			this.state = state;
		}

		internal void Run ()
		{
			try {
				if (start != null)
					start ();
				else
					callback (state);
			} catch (Exception e) {
				log.Error ("Unhandled exception in pool thread: " + e.Message, e);
			}
		}
	}
}
