/*
 * Raises a static Elapsed event near the start of each wall-clock minute: a timer first fires at
 * the next minute boundary, each tick resets its interval to the rest of the current minute, and
 * each registered handler is started with Task.Run, unawaited.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading.Tasks;

namespace rallavio.utils
{
    public static class ClockMinutes
    {
        #region Events
        public static event Action Elapsed
        {
            add { lock (_handlers) _handlers.Add(value); }
            remove { lock (_handlers) if (_handlers.Contains(value)) _handlers.Remove(value); }
        }
        #endregion

        #region Attributes
        private static Timer _timer = new Timer();
        private static List<Action> _handlers = new List<Action>();
        #endregion

        #region Constructor/Destructor
        static ClockMinutes()
        {
            // At 12:00:45 this is 60000 - 45000 = 15000 ms.
            _timer.Interval = 60000 - DateTime.Now.Second * 1000;
            _timer.Elapsed += (s, e) =>
            {
                int interval = 60000 - DateTime.Now.Second * 1000;
                if (interval > 0)
                    (s as Timer).Interval = interval;

                lock (_handlers)
                {
                    _handlers.ForEach(h => Task.Run(h));
                };
            };
            _timer.Start();
        }
        #endregion
    }
}
