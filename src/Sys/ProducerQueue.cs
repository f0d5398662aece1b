using System;
using System.Collections.Generic;
using System.Threading;

namespace ALBELOR.Sys
{
	/// <summary>
	/// Blocking queue between producers and one consumer. A null entry, or FinishEnqueue, ends the
	/// queue: Dequeue then gives the remaining entries and null after them.
	/// </summary>
	public class ProducerQueue<T> : IDisposable where T : class
	{
		private readonly Queue<T> _Queue = new Queue<T>();
		private bool _Finished;
		private bool _Busy; // the consumer holds an entry it has not finished with yet

		public void Enqueue(T entry)
		{
			lock (_Queue)
			{
				if (entry == null)
					_Finished = true;
				else if (!_Finished)
					_Queue.Enqueue(entry);
				Monitor.PulseAll(_Queue);
			}
		}

		/// <summary>
		/// Waits for an entry; returns null once the queue has ended and is empty. Calling it again
		/// tells the queue that the consumer is done with the entry it got before.
		/// </summary>
		public T Dequeue()
		{
			lock (_Queue)
			{
				_Busy = false;
				Monitor.PulseAll(_Queue);
				while (_Queue.Count == 0 && !_Finished)
					Monitor.Wait(_Queue);
				if (_Queue.Count == 0)
					return null;
				_Busy = true;
				return _Queue.Dequeue();
			}
		}

		public void FinishEnqueue()
		{
			Enqueue(null);
		}

		/// <summary>
		/// Blocks until every entry has been taken and the consumer is done with the last one.
		/// </summary>
		public void WaitTilEmpty()
		{
			lock (_Queue)
			{
				while (_Queue.Count > 0 || _Busy)
					Monitor.Wait(_Queue);
			}
		}

		public void Dispose()
		{
			lock (_Queue)
			{
				_Finished = true;
				foreach (var entry in _Queue)
					(entry as IDisposable)?.Dispose();
				_Queue.Clear();
				Monitor.PulseAll(_Queue);
			}
		}
	}
}
