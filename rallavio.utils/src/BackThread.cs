/*
 * Serializes work onto one background thread. Each signal overload wraps a caller's action with
 * job, so a TaskCompletionSource gets its result or exception. It then adds the wrapped action to
 * a shared queue, which the thread loop drains until its cancellation token is cancelled. start
 * builds fresh cancellation and completion state, starts the thread and queues WhenStarted as a
 * job; stop cancels the token, while finish queues stop behind the waiting actions and then
 * accepts no new ones. A static list of live workers lets a ProcessExit handler call finish on
 * each.
 */
#region using
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;

#endregion

namespace rallavio.utils
{
    /// <summary>
    /// Runs queued actions one at a time, in enqueue order, on a single dedicated background thread.
    /// After it stops, start() runs a new Thread object.
    /// </summary>
    public class BackThread : IDisposable
    {
        #region Types
        /// <summary>
        /// Handlers may set args_.StopThread to false to keep the loop running after the failed
        /// action.
        /// </summary>
        public delegate void ExceptionHandler(BackThread thread_, ExceptionEventArgs args_);
        public delegate TRes Signal<in TArg,out TRes>(TArg arg_);

        public class ExceptionEventArgs
        {
            public ExceptionEventArgs(Exception exception_)
            {
                Exception = exception_;
                // StopThread defaults to true, so a thrown exception ends the loop unless a
                // handler clears it.
                StopThread = true;
            }
            public Exception Exception { get; set; }
            public bool StopThread { get; set; }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Counts actions queued but not yet dequeued; a delayed signal counts only once its delay
        /// has elapsed and it is enqueued.
        /// </summary>
        public int QueueLength => _queActions.Count;

        #endregion
        #region Events
        public event Action<BackThread> WhenStarted;
        public event Action<BackThread> WhenStopped;
        public event ExceptionHandler WhenExceptionThrown;
        #endregion

        #region Attributes
        Thread _thread;

        /// <summary>
        /// Replaced on each start. Cancelling it ends the loop, and delayed signals pass its token
        /// to Task.Delay, so a cancel also drops their pending enqueue.
        /// </summary>
        CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Set by finish and cleared by start; while it is true, signal enqueues nothing and the
        /// task it returns never completes.
        /// </summary>
        bool _bFinishing = false;

        SafeQueue<Action> _queActions = new SafeQueue<Action>();

        TaskCompletionSource<int> _taskCompleted = new TaskCompletionSource<int>();

        bool _bDisposed = false;

        /// <summary>
        /// Workers currently in their loop, locked on the list itself and walked by the ProcessExit
        /// handler; once _bExit is set, a worker entering its loop cancels itself before running
        /// any action.
        /// </summary>
        static List<BackThread> _lstThreads = new List<BackThread>();
        static bool _bExit = false;
        #endregion

        #region Constructor/Destructor
        public BackThread()
        {
            _thread = new Thread(thread) { IsBackground = true };
        }
        protected virtual void Dispose(bool bDisposing_)
        {
            if (!_bDisposed)
            {
                if (bDisposing_)
                {
                    stop();
                }
                _bDisposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region Methods
        void thread()
        {
            // Registering under the lock the exit handler takes means a worker is either in the
            // list when finish is called on all, or sees _bExit and cancels itself.
            lock (_lstThreads)
            {
                if (_bExit)
                    _cancel.Cancel(); // ProcessExit has already been fired
                _lstThreads.Add(this);
            }

            Action actionTask;
            // Cancellation is checked only between actions; an action already running completes
            // first.
            while (!_cancel.IsCancellationRequested)
            {
                if ((actionTask = _queActions.Dequeue(10, _cancel.Token)) != null)
                {
                    try
                    {
                        actionTask();
                    }
                    catch (Exception exc)
                    {
                        ExceptionEventArgs args = new ExceptionEventArgs(exc);
                        // When the failed action came from signal(), its task has already failed
                        // with the same exception.
                        WhenExceptionThrown?.Invoke(this, args);
                        if (args.StopThread)
                            _cancel.Cancel();
                    }
                }
            }

            // WhenStopped runs on the worker thread before the completion task is set, so a caller
            // awaiting stop or finish sees its effects.
            if (WhenStopped != null)
            {
                try
                {
                    WhenStopped(this);
                }
                catch(Exception exc)
                {
                    ExceptionEventArgs args = new ExceptionEventArgs(exc);
                    WhenExceptionThrown?.Invoke(this, args);
                    if (args.StopThread)
                        _cancel.Cancel();
                }
            }

            lock (_lstThreads)
                _lstThreads.Remove(this);

            _taskCompleted.TrySetResult(0);
        }
        static BackThread()
        {
            // Each registered worker gets finish, which queues stop behind its waiting actions and
            // blocks further signals; the handler does not wait for the returned tasks.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                lock (_lstThreads)
                {
                    _bExit = true;
                    _lstThreads.ForEach(t => t.finish());
                }
            };
        }
        public bool IsRunning
        {
            get
            {
                // A worker that has completed its run may still be leaving its thread; it no longer
                // counts, so a start right after stop runs a new one.
                return _thread.IsAlive && !_taskCompleted.Task.IsCompleted;
            }
        }

        #region Task Control
        public Task start()
        {
            Task task = null;
            if (!IsRunning)
            {
                // New sources keep the previous run's cancellation and completed task from
                // carrying over to this run.
                _cancel = new CancellationTokenSource();
                _bFinishing = false;

                _taskCompleted = new TaskCompletionSource<int>();
                // A Thread can be started only once, so a worker that ran before gets a new Thread
                // object.
                if (_thread.ThreadState != ThreadState.Unstarted)
                    _thread = new Thread(thread) { IsBackground = true };
                _thread.Start();

                // WhenStarted runs as a queued job on the worker thread; the returned task
                // completes after its handlers return, or fails with their exception.
                task = signal(() => WhenStarted?.Invoke(this));
            }
            else
                task = Task.FromResult(0);
            return task;
        }

        public Task stop()
        {
            // The loop ends after the current action; actions still queued stay queued with
            // pending tasks and run if the worker is started again.
            _cancel.Cancel();
            if (!IsRunning)
                _taskCompleted.TrySetResult(0);
            // The task completes once the loop has exited and WhenStopped has run, or at once when
            // no worker is running.
            return _taskCompleted.Task;
        }

        public Task finish()
        {
            // Queueing stop through signal lets actions already queued run first: with three
            // actions waiting, they run, then stop cancels on the worker thread and the loop
            // exits.
            if (!IsRunning)
                _taskCompleted.TrySetResult(0);
            else
                signal(stop);
            // Set only after signal(stop), because signal checks this flag and would otherwise
            // drop the stop job.
            _bFinishing = true;
            return _taskCompleted.Task;
        }
        #endregion

        /// <summary>
        /// Each signal overload returns a task completed on the worker thread with the action's
        /// result, 0 for the void forms, or failed with its exception.
        /// </summary>
        public Task signal(Action action_)
        {
            TaskCompletionSource<int> task = new TaskCompletionSource<int>();
            if (!_bFinishing)
                _queActions.Enqueue(job(task, () => { action_(); return 0; }));
            return task.Task;
        }

        public Task signal<TArg>(Action<TArg> action_, TArg arg_)
        {
            TaskCompletionSource<int> task = new TaskCompletionSource<int>();
            if (!_bFinishing)
                _queActions.Enqueue(job(task, () => { action_(arg_); return 0; }));
            return task.Task;
        }

        public Task<TRes> signal<TRes>(Func<TRes> action_)
        {
            TaskCompletionSource<TRes> task = new TaskCompletionSource<TRes>();
            if (!_bFinishing)
                _queActions.Enqueue(job(task, action_));
            return task.Task;
        }

        public Task<TRes> signal<TArg,TRes>(Signal<TArg,TRes> action_,TArg arg_)
        {
            TaskCompletionSource<TRes> task = new TaskCompletionSource<TRes>();
            if (!_bFinishing)
                _queActions.Enqueue(job(task, () => action_(arg_)));
            return task.Task;
        }

        /// <summary>
        /// The delayed forms enqueue only when the delay ends: if this run's token is cancelled
        /// first, or finish was called by then, the action is dropped and its task never completes.
        /// A 5 s signal followed by finish after 1 s never runs.
        /// </summary>
        public Task signal(Action action_, TimeSpan timeDelay_)
        {
            TaskCompletionSource<int> task = new TaskCompletionSource<int>();
            Task.Delay(timeDelay_, _cancel.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_bFinishing)
                    _queActions.Enqueue(job(task, () => { action_(); return 0; }));
            });
            return task.Task;
        }

        public Task signal<TArg>(Action<TArg> action_, TArg arg_, TimeSpan timeDelay_)
        {
            TaskCompletionSource<int> task = new TaskCompletionSource<int>();
            Task.Delay(timeDelay_, _cancel.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_bFinishing)
                    _queActions.Enqueue(job(task, () => { action_(arg_); return 0; }));
            });
            return task.Task;
        }

        public Task<TRes> signal<TRes>(Func<TRes> action_, TimeSpan timeDelay_)
        {
            TaskCompletionSource<TRes> task = new TaskCompletionSource<TRes>();
            Task.Delay(timeDelay_, _cancel.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_bFinishing)
                    _queActions.Enqueue(job(task, action_));
            });
            return task.Task;
        }

        public Task<TRes> signal<TArg, TRes>(Signal<TArg,TRes> action_, TArg arg_, TimeSpan timeDelay_)
        {
            TaskCompletionSource<TRes> task = new TaskCompletionSource<TRes>();
            Task.Delay(timeDelay_, _cancel.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_bFinishing)
                    _queActions.Enqueue(job(task, () => action_(arg_)));
            });
            return task.Task;
        }
        #endregion

        /// <summary>
        /// A queued job: the task gets the action's result, or fails with its exception, which then
        /// goes on to WhenExceptionThrown.
        /// </summary>
        static Action job<TRes>(TaskCompletionSource<TRes> task_, Func<TRes> action_)
        {
            return () =>
            {
                try { task_.TrySetResult(action_()); }
                catch (Exception exc) { task_.TrySetException(exc); throw; }
            };
        }
    }
}
