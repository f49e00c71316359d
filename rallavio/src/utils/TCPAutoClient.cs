using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.utils
{
	/// <summary>
	/// Класс для создания TCP клиента всё делающего в пользу TCP клиента.
	/// 1. При обрыве соединения автоматически переустанавливает соединение
	/// 2. Буферизует принятные данные
	/// 3. Отправка данных в неконтролируемом потоке крайне неоптимально. Проверяется успешность отправки.
	/// </summary>
	public class TCPAutoClient
	{
		/// <summary>
		/// Thread of the client: started in the constructor with the balancer on, and every handler
		/// runs through it one at a time, so the connection fields are only touched inside its
		/// queue.
		/// </summary>
		private sealed class Thread : SmartThread
		{
			#region WhenExceptionThrown
			/// <summary>
			/// Вызывается при исключении в потоке
			/// </summary>
			/// <param name="exc_"></param>
			public event Action<Exception> WhenExceptionThrown;
			/// <summary>
			/// Конструирует и запускает поток
			/// </summary>
			public Thread()
				: base( true, true )
			{
			}
			/// <summary>
			/// Обработка исключения
			/// </summary>
			/// <param name="exc_"></param>
			/// <returns></returns>
			protected override bool processException(Exception exc_)
			{
				// The handler is copied to a local first so an unsubscribe on another thread
				// between the check and the call cannot leave a null delegate to invoke.
				var e = WhenExceptionThrown;
				if (e != null) e(exc_);
				// Always reports the exception as handled, so a failing step never faults the
				// queue and later signals keep running.
				return true;
			}
			#endregion
		}

		/// <summary>
		/// Cxема восстановления
		/// </summary>
		public enum BackupStrategy
		{
			/// <summary>
			/// Failover - переключение подключения на резервный адрес, при недоступности основного адреса
			/// </summary>
			[Description("Переключение")]
			Failover = 1,

			/// <summary>
			/// Backup - резервное подключение к основному адресу в дополнение к соединению с резервным адресом
			/// </summary>
			[Description("Резерв")]
			Backup = 2,
		}

		/// <summary>
		/// Статус подключения
		/// </summary>
		public enum ConnectionStatus
		{
			/// <summary>
			/// Отключен
			/// </summary>
			[Description("отключен")]
			Disconnected = 0,

			/// <summary>
			/// Пытается подключиться. Проверка соединения.
			/// </summary>
			[Description("подключается")]
			Connecting = 1,

			/// <summary>
			/// Подключен
			/// </summary>
			[Description("подключен")]
			Connected = 2,
		}

		/// <summary>
		/// Интерфейс процессоров данных
		/// </summary>
		/// <param name="arbtData_">Массив доступных данных, при создании массив размера 0</param>
		/// <returns>Количество обработанных байт</returns>
		public delegate Int32 dDataProcessor( Byte[] arbtData_ );

		/// <summary>
		/// IP адрес
		/// </summary>
		public IPAddress Addr { get; set; }
		/// <summary>
		/// IP адрес для резервного подключения
		/// </summary>
		public IPAddress AddrBackup { get; set; }
		/// <summary>
		/// порт
		/// </summary>
		public UInt16 Port { get; set; }
		/// <summary>
		/// Порт для резервного подключения
		/// </summary>
		public UInt16 PortBackup { get; set; }

		/// <summary>
		/// Cхема подключения
		/// </summary>
		public BackupStrategy Strategy { get; set; }

		/// <summary>
		/// Период проверки keep-alive. В комбинации с .Strategy = Backup имеет смысл, в комбинации с Failover - смысла мало.
		/// Если не 0 - включает проверку с указанным интервалом. Указывается в мсек.
		/// При исчерпании лимита проверок - канал переключается.
		/// </summary>
		public UInt32 KeepAlivePeriod { get; set; }
		/// <summary>
		/// Шаг проверки KeepAlive. Если произошло KeepAliveAttempts неудачных полытк, то канал переключается
		/// </summary>
		public UInt32 KeepAliveAttempts { get; set; }

		/// <summary>
		/// Created here, before the constructor body, so the exception handler added in the
		/// constructor attaches to a thread that is already running.
		/// </summary>
		private readonly Thread _thread = new Thread();

		/// <summary>
		/// Текущий статус подключения
		/// </summary>
		public ConnectionStatus Status
		{
			get
			{
				return _status;
			}
			// The event fires only on a real change, so setting the same status twice raises
			// nothing.
			private set
			{
				if ( _status != value )
				{
					_status = value;
					var e = WhenConnectionStatusChanged;
					if ( e != null ) e( _status );
				}
			}
		}
		private ConnectionStatus _status = ConnectionStatus.Disconnected;

		/// <summary>
		/// Флажок, отменить отслеживание соединения
		/// </summary>
		private CancellationTokenSource _cancel = new CancellationTokenSource();

		/// <summary>
		/// Основной tcp канал
		/// </summary>
		private TcpClient _client = null;
		/// <summary>
		/// Резервный tcp канал восстановления.
		/// </summary>
		private TcpClient _clientRestore = null;

		/// <summary>
		/// Канал
		/// </summary>
		private NetworkStream _stream = null;
		/// <summary>
		/// массив принятых данных
		/// </summary>
		private Byte[] _arbtData = new Byte[0];
		/// <summary>
		/// Буфер чтения
		/// </summary>
		private Byte[] _arbtBuffer = new Byte[4096];
		/// <summary>
		/// Вызов с данными
		/// </summary>
		public event dDataProcessor WhenBytesReceived;
		/// <summary>
		/// Вызывается при смене состояния подключения
		/// </summary>
		public event Action<ConnectionStatus> WhenConnectionStatusChanged;
		/// <summary>
		/// Вызывается при исключении в потоке клиента
		/// </summary>
		public event Action<Exception> WhenExceptionThrown
		{
			// Subscribers are stored on the inner thread, which is the one that catches the
			// exceptions.
			add { _thread.WhenExceptionThrown += value; }
			remove { _thread.WhenExceptionThrown -= value; }
		}
		/// <summary>
		/// Flags the fact that the current connection is a backup connection.
		/// </summary>
		private bool _bIsBackup = true;
		/// <summary>
		/// True if the client is connected to the backup server.
		/// </summary>
		public bool IsOnBackup { get { return _bIsBackup; } }

		/// <summary>
		/// очередь отправки 
		/// </summary>
		private Task<Int32> _taskSend = Task.Factory.StartNew( () => 0 );

		/// <summary>
		/// Конструктор
		/// </summary>
		public TCPAutoClient()
		{
			// Any exception in the client thread drops the current connection; the periodic check
			// then creates a new one.
			_thread.WhenExceptionThrown += (exc) => doDisconnect();
		}

		/// <summary>
		/// Запускает подключение.
		/// </summary>
		public Task<ConnectionStatus> connect()
		{
			return _thread.signal( () =>
			{
				// A second connect first drops the old connection, so two clients are never open
				// at once.
				if ( Status != ConnectionStatus.Disconnected ) 
					doDisconnect();
				Status = ConnectionStatus.Connecting;
				// Повторяющийся вызов
				checkConnection();
				return Status;
			} );
		}

		/// <summary>
		/// Отключается
		/// </summary>
		public Task<ConnectionStatus> disconnect()
		{
			return _thread.signal( () =>
				{
					// The status is set before Cancel because Cancel may throw; with the status
					// already Disconnected a pending check will not reconnect.
					Status = ConnectionStatus.Disconnected; // FIRST! .Cancel can throw exception in the process of clean up (e.g. completion routine ((
					_cancel.Cancel();
					// A fresh source is needed because a cancelled one stays cancelled; the next
					// connect builds its check loop on the new token.
					_cancel = new CancellationTokenSource();
					doDisconnect();
					return Status;
				} );
		}

		/// <summary>
		/// Добавляет в очередь отправки буфер для отправки
		/// </summary>
		/// <param name="arbtData_">Буфер с данными</param>
		/// <param name="nOffset_">Смещение в буфере</param>
		/// <param name="nBytes_">Размер куска данных</param>
		/// <returns>Фактически отправлено: было nBytes_ стало. В случае неудачи Число отправленных байт = 0</returns>
		public Task<Int32> send( Byte[] arbtData_, Int32 nOffset_, Int32 nBytes_ )
		{
			// Each send is chained after the previous one, so writes leave in call order.
			return _taskSend = _taskSend.ContinueWith( (t ) =>
			{
				// Waited on below, so the returned count is read after EndWrite or the failure.
				var evt = new System.Threading.AutoResetEvent(false);
				_thread.signal( () => 
				{
					try
					{
						// With no stream the send reports 0 bytes instead of throwing.
						if ( _stream == null )
						{
							nBytes_ = 0;
							evt.Set();
						}
						else
							_stream.BeginWrite( arbtData_, nOffset_, nBytes_, 
								(a) => _thread.signal( (ar) => 
								{
									if ( _stream == null )
										nBytes_ = 0;
									else
									{
										try
										{
											_stream.EndWrite( ar );
										}
										catch
										{
											nBytes_ = 0;
										}
									}
									evt.Set(); 
								}, a ), null );
					}
					catch
					{
						// The failed count is set and the event released before rethrowing; the
						// thread's handler then disconnects.
						nBytes_ = 0;
						evt.Set(); 
						throw;
					}
				} );
				evt.WaitOne();
				return nBytes_;
			} );
		}

		/// <summary>
		/// Получаем данные и запускаем чтение снова (всё в потоке класса).
		/// <para>Этот метод получает данные из потока ввода-вывода и выполняет следующие действия:</para>
		/// <para>- Сохраняет полученные данные в массив</para>
		/// <para>- Снова входит в режим ожидания, чтобы получить данные</para>
		/// <para>- Вызывает обработчик события с принятыми данными.</para>
		/// </summary>
		private void onRead( IAsyncResult ar_ )
		{
			// The stream may have been dropped by a disconnect, or replaced, before this completion:
			// a read of an old stream ends with it.
			var stream = ar_.AsyncState as NetworkStream;
			if ( stream != _stream && _stream != null )
			{
				try { stream.EndRead( ar_ ); } catch { }
				return;
			}
			Int32 nRead = _stream == null
				? 0
				: _stream.EndRead( ar_ );
			// Непонятно. Соединение оборвано!
			if ( nRead == 0 )
				doDisconnect();
			else
			{
				// New bytes are added to any tail the handler left unprocessed last time.
				_arbtData = ext.append( _arbtData, _arbtBuffer, nRead );
				var e = WhenBytesReceived;
				if ( e != null )
				{
					do
					{
						// The handler returns how many bytes it used; the loop stops when it uses
						// 0 or the buffer is empty. Example: 10 bytes, handler uses 4 then 6, the
						// buffer ends empty.
						nRead = e( _arbtData );
						if ( nRead > 0 )
							_arbtData = ext.mid( _arbtData, nRead );
					} while ( _arbtData.Length != 0 && nRead > 0 );
				}
				else
					_arbtData = new Byte[0];

				// продолжаем принимать данные
				_stream.BeginRead( _arbtBuffer, 0, _arbtBuffer.Length, (ar) => _thread.signal( (a) => onRead( a ), ar ), _stream );
			}
		}

		/// <summary>
		/// Отключается (всё в потоке класса)
		/// </summary>
		private void doDisconnect()
		{
			if ( _client != null )
			{
				try
				{
					_client.Close();
				}
				catch
				{
				}
			}
			_client = null;
			_stream = null;
			_arbtData = new Byte[0];
		}

		/// <summary>
		/// Проверка подключения (всё в потоке класса)
		/// </summary>
		private void checkConnection()
		{
			// Runs every 1500 ms until disconnect cancels the token, and rebuilds the client when
			// it has been dropped.
			if ( Status != ConnectionStatus.Disconnected )
			{
				// Если есть поток, но связи нет - произошел обрыв
				if ( _stream != null && !_client.Connected )
					doDisconnect();

				// Повторяющийся вызов
				var token = _cancel.Token;
				Task.Factory.StartNew( () =>
				{
					// WaitOne returns true on cancel, so a cancelled token ends the loop without
					// another check.
					if ( !token.WaitHandle.WaitOne( 1500 ) )
						_thread.signal( () => checkConnection() );
				}, token );

				// Хук на создание соединения
				if ( _client == null )
				{
					_client = new TcpClient();
					IPAddress addrConnectTo = null;
					Int32 nPortConnectTo = 0;
					// On the first attempt and after a backup attempt the main address is used;
					// the backup address only when the last attempt went to main and a backup is
					// set up, so a failed connect tries the other address next.
					if ( _bIsBackup || AddrBackup == null || PortBackup == 0 )
					{
						addrConnectTo = Addr;
						nPortConnectTo = Port;
						_bIsBackup = false;
					}
					else
					{
						addrConnectTo = AddrBackup;
						nPortConnectTo = PortBackup;
						_bIsBackup = true;
					}
					_client.BeginConnect( addrConnectTo, nPortConnectTo,
						(ar) => _thread.signal( (r) => onConnect( r ), ar ), null );
					Status = ConnectionStatus.Connecting;
				}
			}

			// Запуск проверки резервного соединения
			if ( Status == ConnectionStatus.Connected
				&& Strategy == BackupStrategy.Backup
				&& AddrBackup != null
				&& PortBackup != 0
				&& _bIsBackup
				&& _clientRestore == null )
			{
				// With the Backup strategy a second client keeps trying the main address while
				// connected; onConnectRestore switches over when it succeeds.
				try
				{
					_clientRestore = new TcpClient();
					_clientRestore.BeginConnect( Addr, Port,
						(ar) => _thread.signal( (r) => onConnectRestore( r ), ar ), null );
				}
				catch
				{
					_clientRestore = null;
				}
			}
		}

		/// <summary>
		/// Проверка факта соединения (всё в потоке класса)
		/// </summary>
		/// <param name="ar_"></param>
		private void onConnect( IAsyncResult ar_ )
		{
			// EndConnect throws when the connection fails; the thread's handler then drops the
			// client and the next check tries the other address.
			_client.EndConnect( ar_ );
			if ( _client.Connected )
			{
				Status = ConnectionStatus.Connected;

				// Resolve if the current connection is Main or Backup.
				var ep = _client.Client.RemoteEndPoint as IPEndPoint;
				// The remote endpoint decides whether this is the backup link, so the next
				// reconnect goes to the other address.
				_bIsBackup = ep.Address.Equals( AddrBackup ) && ep.Port == PortBackup;
			}
			initTcpClient();
		}

		/// <summary>
		/// Проверка факта соединения (всё в потоке класса)
		/// </summary>
		/// <param name="ar_"></param>
		private void onConnectRestore( IAsyncResult ar_ )
		{
			try
			{
				_clientRestore.EndConnect( ar_ );
				// A disconnect while the restore was pending keeps the client down.
				if ( Status == ConnectionStatus.Disconnected )
				{
					_clientRestore.Close();
					_clientRestore = null;
				}
				else if ( _clientRestore.Connected )
				{
					Status = ConnectionStatus.Connected;
					// switch back (from Backup)
					if ( _client != null )
					{
						try
						{
							_client.Close();
						}
						catch
						{
						}
					}
					// The restore client becomes the main one; the old connection is closed first
					// so only one stream is read.
					_client = _clientRestore;
					_clientRestore = null;
					_bIsBackup = false;
					initTcpClient();
				}
			}
			catch
			{
				_clientRestore = null;
			}
		}

		/// <summary>
		/// Инициализирует клиента: keep alive, rx, handler
		/// </summary>
		private void initTcpClient()
		{
			if ( KeepAliveAttempts > 0 && KeepAlivePeriod != 0 )
			{
				// Example: period 1000 ms and 5 attempts give a keep-alive time of 5000 ms with
				// 1000 ms between probes.
				ext.setTcpKeepAlive( _client.Client, KeepAlivePeriod * KeepAliveAttempts, KeepAlivePeriod );
			}
			// Получить доступ к данным в сети
			_stream = _client.GetStream();
			// Запустить получение (чтение) сетевых данных
			_stream.BeginRead( _arbtBuffer, 0, _arbtBuffer.Length,
				(ar) => _thread.signal( (a) => onRead( a ), ar ), _stream );
		}
	}
}
