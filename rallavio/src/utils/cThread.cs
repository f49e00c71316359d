using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.utils
{
  /// <summary>
  /// Класс для создания потока с тоннелем входящих сигналов
  /// </summary>
  public class cThread : System.IDisposable
  {
    #region Внутренние данные
    /// <summary>
    /// Что будет сигналом для потока
    /// </summary>
    public enum Command
    {
      /// <summary>
      /// The only command; a stop signal ends the loop after the queue it sits in has been drained.
      /// </summary>
      Stop
    } 

    /// <summary>
    /// Поток
    /// </summary>
    private System.Threading.Thread _thread;

    /// <summary>
    /// Событие сигнала
    /// </summary>
    private System.Threading.EventWaitHandle _evtSignal = new System.Threading.EventWaitHandle( false, System.Threading.EventResetMode.AutoReset );

    /// <summary>
    /// Событие завершения
    /// </summary>
    private System.Threading.EventWaitHandle _evtQuit = new System.Threading.EventWaitHandle( true, System.Threading.EventResetMode.ManualReset );

    /// <summary>
    /// Событие запуска
    /// </summary>
    private System.Threading.EventWaitHandle _evtRunning = new System.Threading.EventWaitHandle( false, System.Threading.EventResetMode.ManualReset );

    /// <summary>
    /// Очередь сигналов
    /// </summary>
    private System.Collections.Generic.Queue<Object> _queSignals = new System.Collections.Generic.Queue<Object>();
    #endregion

		/// <summary>
		/// Системный поток для работы класса
		/// </summary>
		public Thread Thread { get { return _thread; } }

		/// <summary>
		/// Событие останова потока
		/// </summary>
		public EventWaitHandle EventQuit { get { return _evtQuit; } }

    /// <summary>
    /// Время будильника. После сигнала потока это время можно не пересчитывать
    /// </summary>
    private DateTime _dtAlarm = DateTime.MinValue;
		protected void setAlarm( DateTime dtAlarm_ )
		{
			_dtAlarm = dtAlarm_;
		}

		/// <summary>
		/// Устанавливает будильник на таймаут
		/// </summary>
		/// <param name="timeAlarm_">Будильник, который зазвенит через заданное время</param>
		protected void setAlarm( TimeSpan timeAlarm_ )
		{
			// Stored as UTC, which is how the loop in threadProc reads it.
			_dtAlarm = DateTime.UtcNow.Add( timeAlarm_ );
		}

    /// <summary>
    /// Инициализирует класс
    /// </summary>
    public cThread()
		{
			_thread = new Thread( threadProc );
    }

    /// <summary>
    /// Инициализирует класс
    /// </summary>
    public cThread( string sName_ )
      : this()
    {
      Thread.Name = sName_;
    }

    /// <summary>
    /// Запуск потока
    /// </summary>
		public Task start()
    {
      return Task.Factory.StartNew( () =>
        {
          if ( !Thread.IsAlive )
          {
            // A thread that has run once cannot start again: a new one takes its place.
            if ( Thread.ThreadState != ThreadState.Unstarted )
              _thread = new Thread( threadProc ) { Name = _thread.Name };
            _dtAlarm = DateTime.MinValue; // будильника нет
            _evtQuit.Reset();       // сброс события останова
            _evtRunning.Reset();       // сброс события запуска
            Thread.Start();
            // start returns only after the thread has finished processStart and set the running
            // event.
            _evtRunning.WaitOne();     // ожидание запуска
          }
        } );
    }

    /// <summary>
    /// Останавливает поток
    /// </summary>
		public Task stop()
    {
      return Task.Factory.StartNew( () =>
        {
          // signal does nothing if the thread is not alive; then the quit event, set initially, is
          // already signalled and the wait ends at once.
          signal( Command.Stop ); // плюем в поток
          _evtQuit.WaitOne(); // дожидаемся его завершения
          // Quit is set just before the worker ends; a start right after stop must find it ended.
          if ( Thread.IsAlive )
            Thread.Join();
        } );
    }

    /// <summary>
    /// Останавливает поток
    /// </summary>
    public void abort()
		{
			if ( _thread.IsAlive )
			{
				_thread.Abort();
				_thread.Join();
				_evtRunning.Reset();
				// The aborted worker never reached its end, where quit is set.
				_evtQuit.Set();
			}
    }

    /// <summary>
    /// Посылает сигнал в поток
    /// </summary>
    public bool signal( System.Action action_ )
    {
      return signal( action_ as object );
    }

    /// <summary>
    /// Посылает сигнал в поток и ожидает его реализации
    /// </summary>
    public void execute( System.Action action_ )
    {
      // A direct call on the worker thread itself avoids waiting for an event only that same
      // thread could set.
      if ( System.Threading.Thread.CurrentThread == Thread 
				|| !Thread.IsAlive)
			{
        action_(); // Если вызывающий поток (работающий) или уже не живой - значит враппер просто выполнение загоняет.
			}
      else
      {
        var evt = new System.Threading.EventWaitHandle( false, System.Threading.EventResetMode.ManualReset );
        signal( () =>
          {
            try
            {
              action_.Invoke();
            }
            finally
            {
              evt.Set();
            }
          } );
        evt.WaitOne();
			}
		}

    /// <summary>
    /// Посылает сигнал в поток
    /// </summary>
    public bool signal( Object objSignal_ )
		{
      System.Diagnostics.Debug.Assert( objSignal_ != null );
      bool bRes;
      // Signals for a thread that is not alive are dropped and false is returned.
      if ( bRes = _thread.IsAlive )
      {
        lock ( _queSignals )
				{
          _queSignals.Enqueue( objSignal_ );
				}
        _evtSignal.Set(); // сигнал
        // Lets the worker run at once on a single-core machine.
        Thread.Yield(); // даем возможность выполнить его жрущему проц ( для сингла ядрового acer revo )
			}
      return bRes;
		}

		/// <summary>
    /// Вызывается потоком при получении сигнала
    /// </summary>
    /// <param name="objSignal_">сигнал для обработки</param>
    protected virtual void processSignal( Object objSignal_ )
    {
    }

    /// <summary>
    /// Вызывается при наступлении будильника 
    /// </summary>
    protected virtual void processAlarm()
    {
    }

    /// <summary>
    /// Вызывается перед началом работы потока
    /// </summary>
    protected virtual void processStart()
    {
    }

    /// <summary>
    /// Вызывается при окончании работы потока
    /// </summary>
    protected virtual void processStop()
    {
    }

    /// <summary>
    /// Вызывается при необработанном исключении
    /// </summary>
		/// <param name="e_">Исключение</param>
		/// <returns>true - исключение обработанно, false - исключение передается дальше</returns>
    protected virtual Boolean processException( Exception e_ )
    {
      return false;
    }

    /// <summary>
    /// Рабочая процедура потока
    /// </summary>
    private void threadProc()
    {
      // Reset again on the worker thread itself so stop cannot return before this run ends.
      _evtQuit.Reset(); // сброс остоновки
      try
      {
        processStart();
      }
      catch ( Exception e )
      {
        if ( !processException(e) )
          throw;
      }
      _evtRunning.Set(); // пуск запущен :)
      Boolean bWork = true;
      while ( bWork )
      {
        // ждем будильника или сигнала
        var nWait = _dtAlarm == DateTime.MinValue
          ? -1
          : Math.Max( 10, (int) ( ( _dtAlarm.Ticks - DateTime.UtcNow.Ticks )/10000 ) );

        // A timeout fires the alarm, and the alarm stays set, so it keeps firing every 10 ms until
        // cleared or moved.
        if ( !_evtSignal.WaitOne( nWait ) )
        {
          try
          {
            processAlarm();
          }
          catch ( Exception e )
          {
            if ( !processException( e ) )
              throw;
          }
        }

        // если сигнал или наступил будильника
        Object objSignal = null;

        // All queued signals are drained on each wake-up, since the auto-reset event can merge
        // several Set calls into one.
        while ( ( objSignal = getSignal() ) != null ) // реагируем
        {
          try
          {
            if ( objSignal is Command )
            {
              if ( (Command) objSignal == Command.Stop )
              {
                bWork = false; // сигнал выхода = стоп
              }
            }
            else if ( objSignal is System.Action )
            {
              ( objSignal as System.Action ).Invoke();
            }
            else
            {
              processSignal( objSignal );
            }
          }
          catch ( Exception e )
          {
            if ( !processException( e ) ) // Обработка
              throw;
          }
        }
      }
      // Завершение.
      processStop();
			// Quit is set last so waiters see processStop already done.
			_evtQuit.Set();
			_evtRunning.Reset();
		}

    /// <summary>
    /// Обработка очереди сигналов
    /// </summary>
    /// <returns>сигнал или null</returns>
    private Object getSignal()
		{
			Object objRet = null;
			lock ( _queSignals )
			{
				if ( _queSignals.Count > 0 )
				{
					objRet = _queSignals.Dequeue();
				}
			}
			return objRet;
		}

		#region " Диспоуз, Деструктор "
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Освобождает неуправляемые ресурсы
		/// </summary>
		/// <param name="bNative_">true - нативные класса</param>
		protected virtual void Dispose( Boolean bNative_ )
		{
			// stop returns a task; the wait on the quit event is what blocks until the thread has
			// ended.
			stop();
			_evtQuit.WaitOne();
			_evtQuit.Dispose();
			_evtSignal.Dispose();
		}
		#endregion

	}
}
