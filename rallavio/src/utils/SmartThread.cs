using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.utils
{
	/// <summary>
	/// Многопоточный класса, выполняющий асинхронные задания и не создающий лишние потоки.
	/// Реализован как автомат.
	/// </summary>
	public class SmartThread : IDisposable
	{
		/// <summary>
		/// Делегат функции-сигнала (функции), вызываемой внутри потока.
		/// </summary>
		/// <typeparam name="TArg"></typeparam>
		/// <typeparam name="TRes"></typeparam>
		/// <param name="arg_"></param>
		/// <returns></returns>
		public delegate TRes Signal<TArg, TRes>( TArg arg_ );

		/// <summary>
		/// Флаг, показывающий, что поток запущен.
		/// </summary>
		public bool IsRunning { get
		{
			// Read once into a local, since stop can set the field to null between the check and
			// the use.
			CancellationTokenSource cs = _cancel;
			return cs != null && !cs.IsCancellationRequested;
		} }

		/// <summary>
		/// Запускает поток. Предыдущий поток обязательно завершается.
		/// </summary>
		/// <returns></returns>
		public Task start()
		{
			// Any earlier run is stopped before the new one starts, so two runs never overlap.
			return stop().ContinueWith( (t) => doStart() );
		}

		/// <summary>
		/// Останавливает задачу.
		/// </summary>
		/// <returns></returns>
		public Task stop()
		{
			lock ( this )
			{
				if ( _cancel != null )
				{
					// Cancel makes queued continuations skip, so signals pending at stop are
					// dropped, not run; being lazy, the last one ends only after the signal
					// that is running.
					_cancel.Cancel();
					return Task.Factory.StartNew( () =>
					{
						try
						{
							_taskMain.Wait();
						}
						catch ( AggregateException e )
						{
							// Only exceptions other than cancellation are passed on.
							if ( e.InnerExceptions.Any( (e2) => !( e2 is TaskCanceledException ) ) )
								throw;
						}
						catch ( TaskCanceledException )
						{
							// Do nothing.
						}
					} ).ContinueWith( (t) =>
						{
							try
							{
								processStop();
							}
							catch ( Exception e )
							{
								if ( !processException( e ) )
									throw;
							}
							// Cleared after processStop, so IsRunning turns false and signal
							// becomes a no-op; the signals dropped by the stop leave the queue.
							_taskMain = null;
							_cancel = null;
							_queueLength = 0;
						} );
				}
				else
					return Task.Factory.StartNew( () => { } );
			}

		}

		/// <summary>
		/// Завершает задачу через некоторое время
		/// </summary>
		/// <returns></returns>
		public Task finish()
		{
      // stop runs on this queue, which waits for the queue to finish, so this task does not end
      // until the stop does.
      return signal( () => stop() );
		}

		/// <summary>
		/// Вызывается по сработке будильника
		/// </summary>
		public event Action<SmartThread> WhenAlarm;

		/// <summary>
		/// Посылает сигнал в поток и получает ответ.
		/// </summary>
		/// <typeparam name="TArg"></typeparam>
		/// <typeparam name="TRes"></typeparam>
		/// <param name="signal_"></param>
		/// <param name="arg_"></param>
		/// <returns></returns>
		public Task<TRes> signal<TArg, TRes>( Func<TArg, TRes> signal_, TArg arg_ )
		{
			try
			{
				lock ( this )
				{
					// With no running task nothing is queued and null is returned.
					if ( _taskMain != null )
					{
						// Chained on the previous task, so signals run one at a time in call order
						// on pool threads.
						_taskMain = _taskMain.ContinueWith<TRes>(
							(tsk) =>
							{
								var res = default( TRes );
								try
								{
									res = signal_( arg_ );
								}
								catch ( Exception e )
								{
									// A handled exception gives default(TRes); an unhandled one
									// faults this task.
									if ( !processException( e ) )
									{
										throw;
									}
								}
								finally
								{
									afterExecuted();
								}
								return res;
							}, _cancel.Token, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default );
					}
					// Returns the new continuation, typed here.
					return _taskMain as Task<TRes>;
				}
			}
			finally
			{
				// Only a queued signal is counted.
				if ( IsRunning )
					afterSignaled();
			}
		}

		/// <summary>
		/// Посылает сигнал в поток и получает ответ.
		/// </summary>
		/// <typeparam name="TRes"></typeparam>
		/// <param name="signal_"></param>
		/// <returns></returns>
		public Task<TRes> signal<TRes>( Func<TRes> signal_ )
		{
			try
			{
				lock ( this )
				{
					if ( _taskMain != null )
					{
						_taskMain = _taskMain.ContinueWith<TRes>(
							(tsk) =>
							{
								var res = default( TRes );
								try
								{
									res = signal_();
								}
								catch ( Exception e )
								{
									if ( !processException( e ) )
									{
										throw;
									}
								}
								finally
								{
									afterExecuted();
								}
								return res;
							}, _cancel.Token, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default );
					}
					return _taskMain as Task<TRes>;
				}
			}
			finally
			{
				if ( IsRunning )
					afterSignaled();
			}
		}

		/// <summary>
		/// Посылает сигнал в поток. Не ждет ответа.
		/// </summary>
		/// <typeparam name="TArg"></typeparam>
		/// <param name="signal_"></param>
		/// <param name="arg_"></param>
		/// <returns></returns>
		public Task signal<TArg>( Action<TArg> signal_, TArg arg_ )
		{
			try
			{
				lock ( this )
				{
					if ( _taskMain != null )
					{
						_taskMain = _taskMain.ContinueWith( (tsk) =>
							{
								try
								{
									signal_( arg_ );
								}
								catch ( Exception e )
								{
									if ( !processException( e ) )
									{
										throw;
									}
								}
								finally
								{
									afterExecuted();
								}
							}, _cancel.Token, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default );
					}
					// Returns the last task in the chain, which is the new continuation when one
					// was added.
					return _taskMain;
				}
			}
			finally
			{
				if ( IsRunning )
					afterSignaled();
			}
		}

		/// <summary>
		/// Посылает сигнал в поток. Не ждет ответа.
		/// </summary>
		/// <param name="signal_"></param>
		/// <returns></returns>
		public Task signal( Action signal_ )
		{
			try
			{
				lock ( this )
				{
					if ( _taskMain != null )
					{
						_taskMain = _taskMain.ContinueWith( (tsk) =>
							{
								try
								{
									signal_();
								}
								catch ( Exception e )
								{
									if ( !processException( e ) )
									{
										throw;
									}
								}
								finally
								{
									afterExecuted();
								}
							}, _cancel.Token, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default );
					}
					return _taskMain;
				}
			}
			finally
			{
				if ( IsRunning )
					afterSignaled();
			}
		}

		#region Приватные поля класса.
		private CancellationTokenSource _cancel;
		private Task _taskMain;
		/// <summary>
		/// When set, callers are slowed once the queue grows past the batch limit.
		/// </summary>
		private Boolean _useBalancer;
		/// <summary>
		/// Текущий счетчик цикла для обнаружения простоя.
		/// </summary>
		private Int32 _cycleCounter;
		/// <summary>
		/// Длинна очереди выполнения. Для балансировочного регулятора .Современное решение. (только для потока задания)
		/// Может быть изменен самим потоком. Чтение можно в любом потоке.
		/// </summary>
		private Int32 _queueLength;
		/// <summary>
		/// Тузовый регулятор для балансировки загрузки.
		/// </summary>
		public Int32 _batch = 1;
		/// <summary>
		/// Допустимый максимум избыточной очереди.
		/// </summary>
		private const Int32 MaxBatch = 1000;
		#endregion

		/// <summary>
		/// Быстрый конструктор для основного (наследуемого) класса.
		/// </summary>
		public SmartThread( Boolean bStart_ = false, Boolean useBalancer_ = true )
		{
			_useBalancer = useBalancer_;
			// Waits so the main task exists before the constructor returns.
			if ( bStart_ )
			  Task.Factory.StartNew(()=>doStart()).Wait();
		}

		/// <summary>
		/// Устанавивает будильник.
		/// </summary>
		/// <param name="dtAlarm_"></param>
		public void setAlarm( DateTime dtAlarm_ )
		{
			// Takes local time, unlike the UTC used in cThread.
			setAlarm( dtAlarm_.Subtract( DateTime.Now ) );
		}

		/// <summary>
		/// Будильник
		/// </summary>
		/// <param name="timeAlarm_"></param>
		public void setAlarm( TimeSpan timeAlarm_ )
		{
			CancellationTokenSource cs = _cancel;
			if ( cs != null )
			{
				Task.Factory.StartNew( () =>
				{
					Int32 msAlarm = (Int32)timeAlarm_.TotalMilliseconds;
					// A zero or past time fires at once; cancelling the token drops the alarm.
					if ( msAlarm <= 0 || !cs.Token.WaitHandle.WaitOne( msAlarm ) )
					{
						signal( () => processAlarm() );
					}
				}, cs.Token );
			}
		}

		/// <summary>
		/// Вызывается потоком при его запуске
		/// </summary>
		protected virtual void processStart()
		{ }

		/// <summary>
		/// Вызывается потоком при его остановке
		/// </summary>
		protected virtual void processStop()
		{ }

		/// <summary>
		/// Вызывается, если выполняемый в потоке код выбрасывает исключение.
		/// </summary>
		protected virtual Boolean processException( Exception exc_ )
		{
			return false;
		}

		/// <summary>
		/// Вызывается по сработке будильника.
		/// </summary>
		protected virtual void processAlarm()
		{
			WhenAlarm?.Invoke( this );
		}

		/// <summary>
		/// Запускает задачу
		/// </summary>
		private void doStart()
		{
			Task taskStart = null;
			lock ( this )
			{
				if ( _cancel == null )
				{
					_cancel = new CancellationTokenSource();

					_taskMain = Task.Factory.StartNew(
						() =>
						{
							try
							{
								processStart();
							}
							catch ( Exception e )
							{
								if ( !processException( e ) )
									throw;
							}
						}, _cancel.Token );
					taskStart = _taskMain;
				}
			}
			// Waited outside the lock, so processStart may signal too; signals queue after it.
			taskStart?.Wait();
		}

		/// <summary>
		/// Останавливает задачу
		/// </summary>
		public void Dispose()
		{
			stop();
		}

		/// <summary>
		/// Обновляет регулятор после выполнения задания
		/// </summary>
		private void afterExecuted()
		{
			Interlocked.Decrement( ref _queueLength );
			// An empty queue raises the limit by one up to 1000; the cycle counter counts tasks
			// run while more are waiting.
			if ( _queueLength <= 0 )
			{
				if ( _batch < MaxBatch )
					_batch++;
				_cycleCounter = 0;
			}
			else
			{
				_cycleCounter++;
			}

			// Регулировка
			if ( _cycleCounter / _batch > Environment.ProcessorCount )
			{
				_batch = Math.Max( 1, (Int32) ( _batch * 0.9 ) );
				_cycleCounter = 0;
			}
		}

		/// <summary>
		/// Обновляет регулятор «на входе».
		/// В случае срабатывания - делает паузу.
		/// </summary>
		private void afterSignaled()
		{
			Interlocked.Increment( ref _queueLength );
			if ( _useBalancer )
			{
				// When more tasks wait than the batch limit, the caller sleeps about 1 ms through
				// a one-shot timer.
				if ( _queueLength > _batch )
				{
					using ( var evtThreadEnd = new ManualResetEvent( false ) )
					{
						using ( var timer = new Timer( (tcs_) => ( (EventWaitHandle) tcs_ ).Set(), evtThreadEnd, 1, -1 ) )
						{
							evtThreadEnd.WaitOne();
						}
					}
				}
			}
		}

		/// <summary>
		/// Длинна очереди задач.
		/// </summary>
		public Int32 QueueLength { get { return _queueLength; } }
	}
}
