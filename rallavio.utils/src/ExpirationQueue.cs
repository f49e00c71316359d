/*
 * Keeps each item's expiration time in a concurrent dictionary and hands out a task for the
 * earliest one: waitForExpiring delays until that time and then yields the item. add and remove
 * subscribe and unsubscribe the item's WhenExpirationChanged, so a changed time re-adds it. When
 * an added time is earlier than the one being waited for, or the awaited item is removed,
 * renewWaiting cancels the delay and the pending task waits again for the new earliest item.
 */
#region using
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#endregion

namespace rallavio.utils
{
    /// <summary>
    /// Tracks items by their expiration time so callers can wait for the earliest one to expire.
    /// Items are keyed by themselves, so two with the same ExpirationTime are both kept.
    /// </summary>
    public class ExpirationQueue<T> where T : class,ExpirationQueue<T>.IExpiringItem
    {
        #region Types

        public interface IExpiringItem
        {
            DateTime ExpirationTime { get; }
            event Action<T> WhenExpirationChanged;
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Target of the current wait; it starts at DateTime.MinValue, so add triggers no renewal
        /// before the first waitForExpiring.
        /// </summary>
        private DateTime _dtNext;
        private ConcurrentDictionary<T, DateTime> _dicTimes = new ConcurrentDictionary<T, DateTime>();

        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private object _lockNext = new object();
        #endregion

        #region Methods
        public void add(T item_)
        {
            bool bRenew = false;

            // Removing first drops any earlier subscription, so the item keeps a single handler.
            remove(item_);
            DateTime dt = item_.ExpirationTime;
            _dicTimes[item_] = dt;

            lock (_lockNext)
                bRenew = _dtNext > dt;

            item_.WhenExpirationChanged += onExpirationChanged;

            if (bRenew)
                renewWaiting();
        }

        public void remove(T item_)
        {
            bool bRenew = false;
            item_.WhenExpirationChanged -= onExpirationChanged;

            DateTime dt;
            if (_dicTimes.TryRemove(item_,out dt))
            {
                lock (_lockNext)
                    bRenew = _dtNext == dt;
            }

            if (bRenew)
                renewWaiting();
        }

        public Task<T> waitForExpiring()
        {
            T item = default(T);
            // An empty queue, or an earliest time already past, yields a completed task; in the
            // empty case its result is null.
            var kvp = _dicTimes.OrderBy(p => p.Value).Take(1).ToArray();
            Task<T> task;

            if (kvp.Length == 1)
            {
                item = kvp[0].Key;

                DateTime dtNow = DateTime.UtcNow;
                DateTime dt = kvp[0].Value;
                if (dt > dtNow)
                {
                    lock (_lockNext)
                        _dtNext = dt;

                    var cancel = _cancel.Token;
                    // Task.Delay takes at most int.MaxValue ms (about 24.8 days); a later time waits again.
                    task = Task.Delay(TimeSpan.FromMilliseconds(Math.Min(dt.Subtract(dtNow).TotalMilliseconds, int.MaxValue)),cancel).ContinueWith(t =>
                    {
                        // A cancelled wait, or one woken early by the int.MaxValue cap, calls
                        // waitForExpiring again and blocks on its result.
                        return !cancel.IsCancellationRequested && DateTime.UtcNow >= dt ? item : waitForExpiring().Result;
                    });
                }
                else
                    task = Task.FromResult(item);
            }
            else
                task = Task.FromResult(item);

            return task;
        }

        void renewWaiting()
        {
            // The source is swapped before cancelling so a wait started by the woken continuation
            // takes the new token.
            var cancel = _cancel;
            _cancel = new CancellationTokenSource();
            cancel.Cancel();
        }

        void onExpirationChanged(T item_)
        {
            add(item_);
        }
        #endregion
    }
}
