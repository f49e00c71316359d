/*
 * Thread-safe FIFO queue built on ConcurrentQueue, with a manual-reset event that signals when
 * items are present so consumers can block in wait or in the timed Dequeue overloads. Enqueue adds
 * the item, sets the event and then raises WhenEnqueued and WhenEnqueuedTo. The Dequeue paths
 * reset the event once the queue looks empty and raise WhenDequeued only when an item was actually
 * taken. syncProcess drains the whole queue through a caller's handler on a SmartThread, and a
 * second event stops a new drain from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;


namespace rallavio.utils
{
    public class SafeQueue<T> : IQueue<T>
    {
        ConcurrentQueue<T> _queue;
        /// <summary>
        /// Set by Enqueue and by the seeding constructor, reset by Clear and by Dequeue once the
        /// queue is empty; consumers still take items through TryDequeue.
        /// </summary>
        ManualResetEventSlim _evtNotEmpty = new ManualResetEventSlim(false);

        /// <summary>
        /// Set while a syncProcess drain loop is running; it is checked with a zero timeout, so a
        /// concurrent call returns without starting a second drain.
        /// </summary>
        ManualResetEventSlim _evtSyncInProcess = new ManualResetEventSlim(false);

        public event Action<T> WhenEnqueued;
        public event dReadOnlyQueueEvent<T> WhenEnqueuedTo;
        public event Action<T> WhenDequeued;

        public WaitHandle WaitHandle { get { return _evtNotEmpty.WaitHandle; } }

        /// <summary>
        /// Returns at once when items are already queued. With a token, WaitAny reports index 0 for
        /// cancellation and 1 for the queue, so only a signalled queue gives true; without a token
        /// it blocks with no limit.
        /// </summary>
        public bool wait(CancellationToken? cancel_ = null)
        {
            return 
                Count > 0 ||
                (
                    cancel_ == null ?
                        _evtNotEmpty.Wait(-1) :
                        WaitHandle.WaitAny(new WaitHandle[] { cancel_.Value.WaitHandle, WaitHandle }) == 1
                );
        }

        /// <summary>
        /// Same as above with a millisecond limit; on timeout WaitAny returns WaitTimeout, which is
        /// not 1, so the result is false.
        /// </summary>
        public bool wait(int nMilliseconds_, CancellationToken? cancel_ = null)
        {
            return
                Count > 0 ||
                (
                    cancel_ == null ?
                        _evtNotEmpty.Wait(nMilliseconds_) :
                        WaitHandle.WaitAny(new WaitHandle[] { cancel_.Value.WaitHandle, WaitHandle }, nMilliseconds_) == 1
                );
        }

        /// <summary>
        /// Unlike the two overloads above, this one does not test Count first and relies on the
        /// event alone.
        /// </summary>
        public bool wait(TimeSpan time_, CancellationToken? cancel_ = null)
        {
            return
                cancel_ == null?
                    _evtNotEmpty.Wait(time_):
                    WaitHandle.WaitAny(new WaitHandle[] { cancel_.Value.WaitHandle, WaitHandle }, time_)==1;
        }

        public bool wait(int nMilliseconds_, bool bExitContext_)
        {
            return WaitHandle.WaitOne(nMilliseconds_, bExitContext_);
        }

        public bool wait(TimeSpan time_, bool bExitContext_)
        {
            return WaitHandle.WaitOne(time_, bExitContext_);
        }

        /// <summary>
        /// Returns null when a drain is already in progress; otherwise it starts a task that hands
        /// the drain loop to sync_.signal. The calling method and its type, read from the stack
        /// frame above, label the progress lines.
        /// </summary>
        public Task syncProcess(SmartThread sync_, Action<T> dProcess_)
        {
            Task t = null;
            var f = new StackFrame(1).GetMethod();
            string sCaller = string.Format("{0}.{1} => syncProcess:", f.DeclaringType.FullName, f.Name);

            if (!_evtSyncInProcess.Wait(0))
            {
                t = Task.Factory.StartNew(() =>
                {
                    sync_.signal(() =>
                    {
                        var sp = Stopwatch.StartNew();
                        // The outer loop runs again if items arrived after the inner loop found
                        // the queue empty.
                        do
                        {
                            _evtSyncInProcess.Set();
                            try
                            {
                                T item; int i = 0;
                                while (_queue.TryDequeue(out item))
                                {
                                    dProcess_(item);
                                    // Every 1000 items a progress line is written; speed is items
                                    // times 1000 over elapsed milliseconds, e.g. 1000 items in 250
                                    // ms gives 4000/sec, and Math.Max avoids division by zero.
                                    if ((++i) % 1000 == 0)
                                        Debug.WriteLine(string.Format("{0} Processed = {1}, Queued = {2}, Speed = {3}/sec",
                                            sCaller, i, _queue.Count, (i*1000)/Math.Max(1L, sp.ElapsedMilliseconds)));
                                }
                            }
                            finally
                            {
                                _evtSyncInProcess.Reset();
                            }
                        }
                        while (!_queue.IsEmpty);
                        sp.Stop();
                    });
                });
            }

            return t;
        }

        public SafeQueue()
        {
            _queue = new ConcurrentQueue<T>();
        }

        public SafeQueue(IEnumerable<T> items_)
        {
            _queue = new ConcurrentQueue<T>(items_);
            // The event is set only when the seed contained items, so an empty seed leaves waiters
            // blocked until the first Enqueue.
            if (_queue.Count > 0) _evtNotEmpty.Set();
        }

        public SafeQueue(int nCapacity_)
        {
            _queue = new ConcurrentQueue<T>();
        }

        public int Count
        {
            get { return _queue.Count; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return null; }
        }

        /// <summary>
        /// When WhenDequeued has subscribers, the current items are snapshotted first and reported
        /// one by one after the queue is swapped for a fresh one and the event is reset.
        /// </summary>
        public void Clear()
        {
            List<T> l = null;
            var w = WhenDequeued;
            if (w != null)
            {
                l = _queue.ToList();
            }

            _queue = new ConcurrentQueue<T>();
            _evtNotEmpty.Reset();

            if (w != null) l.ForEach(i => w(i));
        }

        public bool Contains(T item_)
        {
            return _queue.Contains(item_);
        }

        public void CopyTo(T[] array_, int nIndex_)
        {
            _queue.CopyTo(array_, nIndex_);
        }

        public void CopyTo(System.Array array_, int nIndex_)
        {
            ((System.Collections.ICollection)_queue).CopyTo(array_, nIndex_);
        }
        
        // dequeue from queue
        // returns null if queue is empty
        public T Dequeue()
        {
            // When the queue is empty the result is default(T) and no event is raised.
            T item = default(T);
            bool b = _queue.TryDequeue(out item);

            // The event is reset whenever the queue looks empty; an Enqueue that set it just before
            // the reset is seen by the second look.
            if (_queue.Count == 0) { _evtNotEmpty.Reset(); if (_queue.Count > 0) _evtNotEmpty.Set(); }
            if (b)
            {
                var w = WhenDequeued;
                if (w != null) w(item);
            }

            return item;
        }

        // dequeue from queue
        // wait at most the specified number of milliseconds
        // returns null if timeout expired
        public T Dequeue(int nMilliseconds_, CancellationToken? cancel_ = null)
        {
            T item = default(T);
            // The item stays default(T) when the wait times out or is cancelled, or when another
            // consumer takes the item first.
            if (wait(nMilliseconds_, cancel_))
            {
                Action<T> w = null;

                bool b = _queue.TryDequeue(out item);
                if (_queue.Count == 0) { _evtNotEmpty.Reset(); if (_queue.Count > 0) _evtNotEmpty.Set(); }
                if (b)
                {
                    w = WhenDequeued;
                }

                if (w != null) w(item);
            }

            return item;
        }

        public T Dequeue(TimeSpan time_, CancellationToken? cancel_ = null)
        {
            return wait(time_, cancel_)?
                    Dequeue():
                    default(T)
            ;
        }

        public T Peek()
        {
            T item = default(T);
            _queue.TryPeek(out item);

            return item;
        }

        public void Enqueue(T item_)
        {
            _queue.Enqueue(item_);
            // The event is set before the handlers run, so a blocked consumer may take the item
            // while they are still running; the handlers run on the enqueuing thread.
            _evtNotEmpty.Set();

            var w1 = WhenEnqueued;
            if (w1 != null) w1(item_);

            var w2 = WhenEnqueuedTo;
            if (w2 != null) w2(this, item_);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        public T[] ToArray()
        {
            return _queue.ToArray();
        }

        // not implemented
        public void TrimExcess()
        {
        }
    }
}
