using System;
using System.Collections;
using System.Threading;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// A queue whose Get waits for an item. Get only looks at the head; Remove takes it off, so
	/// an item stays queued until its consumer is done with it.
	/// </summary>
	public class BlockingQueue
	{
		Queue queue = new Queue ();

		public int Count {
			get {
				lock (queue) {
					return queue.Count;
				}
			}
		}

		public void Insert (object o)
		{
			lock (queue) {
				queue.Enqueue (o);
				Monitor.PulseAll (queue);
			}
		}

		public object Get ()
		{
			lock (queue) {
				while (queue.Count == 0)
					Monitor.Wait (queue);
				return queue.Peek ();
			}
		}

		public object Remove ()
		{
			lock (queue) {
				return queue.Count > 0 ? queue.Dequeue () : null;
			}
		}
	}
}
