/*
 * Listens on a local TCP endpoint and keeps one Bus per registered remote IP address, counting how
 * many times each address was added so that the bus lives until the last matching removeHost. Host
 * changes, sends, accepted clients and restarts are queued to one BackThread through signal, while
 * processStart and processStop run as that thread's start and stop handlers. An accept loop passes
 * each incoming TcpClient to the bus registered for its address and closes clients from unknown
 * addresses. Messages decoded by the buses are put into the Received queue. Accept failures and
 * exceptions on the thread trigger a stop followed by a start.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using rallavio.utils;

namespace rallavio.atp
{
    /// <summary>
    /// Канал связи с удалёнными хостами.
    /// Обеспечивает:
    /// Приём входящих подключений от зарегистрированных хостов.
    /// Очередь принятых сообщений.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Адрес локального интерфейса TCP
        /// </summary>
        private IPEndPoint _addr;
        /// <summary>
        /// TCP-сокет ожидания подключения TCP-клиентов
        /// </summary>
        private TcpListener _tcpServer;

        /// <summary>
        /// Локальный адрес, который слушает канал в ожидании подключений
        /// </summary>
        public IPEndPoint LocalAddress { get { return _addr; } private set { if (value != _addr) { _addr = value; _thread.signal(processStop, _thread); _thread.signal(processStart, _thread); } } }

        /// <summary>
        /// Идентификатор
        /// </summary>
        public long ID { get { return ((long)_addr.GetHashCode()).addHash(_addr.Port); } }

        /// <summary>
        /// Регистратор
        /// </summary>
        public ILogger Log { get; set; }

        /// <summary>
        /// Регистратор входящих и исходящих пакетов.
        /// </summary>
        public ILogger Trace { get; set; }

        /// <summary>
        /// Очередь полученных пакетов
        /// </summary>
        private SafeQueue<NetworkMessage> _queIncoming = new SafeQueue<NetworkMessage>();
        /// <summary>
        /// Очередь принятых сообщений.
        /// </summary>
        public IReadOnlyQueue<NetworkMessage> Received { get { return _queIncoming; } }

        /// <summary>
        /// Хосты.
        /// IPAddress+usage counter
        /// </summary>
        private ConcurrentDictionary<IPAddress, int> _dicHosts = new ConcurrentDictionary<IPAddress, int>();

        /// <summary>
        /// Канал активен?
        /// </summary>
        private bool _bRunning = false;

        /// <summary>
        /// Шины
        /// Хост=IPAddress; Value=Bus
        /// </summary>
        private ConcurrentDictionary<IPAddress, Bus> _dicBus = new ConcurrentDictionary<IPAddress, Bus>();
        /// <summary>
        /// Фоновый поток обработки соединения.
        /// </summary>
        private BackThread _thread = new BackThread();
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="endpoint_"></param>
        public Channel(IPEndPoint endpoint_)
        {
            // The constructor does not start listening; start() must be called, and the listener
            // is created in processStart.
            _addr = endpoint_;

            // start() and stop() only drive the background thread; the real work happens in these
            // handlers.
            _thread.WhenStarted += processStart;
            _thread.WhenStopped += processStop;
            _thread.WhenExceptionThrown += processException;
        }

        /// <summary>
        /// Добавить хост.
        /// </summary>
        /// <param name="addr_"></param>
        public void addHost(IPEndPoint addr_)
        {
            _thread.signal(() =>
            {
                if (1 == (_dicHosts[addr_.Address] = _dicHosts.tryGetValue(addr_.Address, 0) + 1))
                {
                    // A new Bus starts in the cancelled state, so setting its addresses here does
                    // not make it close and reopen.
                    var bus = new Bus
                    {
                        LocalAddr = LocalAddress,
                        RemoteAddr = addr_,
                        Log = Log
                    };
                    _dicBus[addr_.Address] = bus;
                    // The handler is attached before open() so that no message decoded by the bus
                    // is missed.
                    bus.WhenMessageReceived += onMessageReceived;
                    bus.open();
                }
            });
        }

        /// <summary>
        /// Удалить хост
        /// </summary>
        /// <param name="addr_"></param>
        public void removeHost(IPAddress addr_)
        {
            _thread.signal(() =>
            {
                // Decrements the count and removes the host at zero or below. For an unknown
                // address, tryGetValue gives 0, the stored value becomes -1, and the entry is
                // removed at once.
                if (0 >= (_dicHosts[addr_] = _dicHosts.tryGetValue(addr_, 0) - 1))
                {
                    int n;
                    _dicHosts.TryRemove(addr_, out n);
                    // Closing the bus closes its incoming and outgoing lines and stops its
                    // reconnect loop.
                    Bus bus = null; _dicBus.TryRemove(addr_, out bus);
                    if (bus != null)
                        bus.close();
                }
            });
        }

        /// <summary>
        /// Отправить сообщение
        /// </summary>
        /// <param name="msg_"></param>
        public Task<bool> send(NetworkMessage msg_)
        {
            // The returned task completes on the background thread. True only means that a bus for
            // msg_.Address existed and was given the message; it does not report whether the bytes
            // were written.
            return _thread.signal(() =>
            {
                bool b = false;
                Bus bus = _dicBus.tryGetValue(msg_.Address);
                if (bus!=null)
                {
                    // Priority 0 makes the bus use its base outgoing line, or one of its incoming
                    // lines if no outgoing line is connected.
                    bus.send(msg_, 0);
                    b = true;
                }
                return b;
            });
        }

        /// <summary>
        /// Запуск работы канала
        /// </summary>
        public void start()
        {
            // _bRunning becomes true only when processStart runs on the background thread.
            if (!_bRunning)
            {
                _thread.start();
            }
        }

        /// <summary>
        /// Останов работы канала
        /// </summary>
        public void stop()
        {
            if (_bRunning)
            {
                _thread.stop();
            }
        }

        /// <summary>
        /// Обработка запуска
        /// </summary>
        /// <param name="thread_"></param>
        protected void processStart(BackThread thread_ = null)
        {
            _bRunning = true;
            // A fresh listener is created on every start; processStop stops the previous one.
            _tcpServer = new TcpListener(_addr);
            _tcpServer.Start();
            // Buses stay registered across a stop, so they are reopened here together with the
            // listener.
            _dicBus.Values.ToList().ForEach(b => b.open());
            // Starts the accept chain; each completed accept issues the next one.
            doAcceptClient();
            log("[ATP] CH {0} запущен", _addr);
        }

        /// <summary>
        /// Обработка останова
        /// </summary>
        /// <param name="thread_"></param>
        protected void processStop(BackThread thread_ = null)
        {
            _bRunning = false;
            // Errors from stopping the listener are ignored so that the buses are still closed.
            try { if (_tcpServer != null) _tcpServer.Stop(); } catch { }
            // The buses are closed but kept with the host reference counts, so a restart opens
            // them again.
            _dicBus.Values.ToList().ForEach(b => b.close());
            log("[ATP] CH {0} остановлен", _addr);
        }

        /// <summary>
        /// Обработка исключения
        /// </summary>
        /// <param name="thread_"></param>
        /// <param name="args_"></param>
        protected void processException(BackThread thread_, BackThread.ExceptionEventArgs args_)
        {
            log(args_.Exception);
            // Keeps the thread alive; instead of stopping, a restart (stop then start) is
            // scheduled one second later.
            args_.StopThread = false;
            _thread.signal(() =>
            {
                processStop();
                processStart();
            }, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Запрос подключений клиентов
        /// </summary>
        private void doAcceptClient()
        {
            // The listener is captured so that a failure handler can later tell whether it has
            // since been replaced.
            var server = _tcpServer;
            if (_bRunning)
                server.AcceptTcpClientAsync().ContinueWith(t =>
                {
                    if (t.Status == TaskStatus.RanToCompletion)
                    {
                        // The next accept is requested before this client is handled, so accepting
                        // does not wait for the background thread.
                        doAcceptClient();
                        // The accepted client is passed as the signal argument and checked on the
                        // background thread.
                        _thread.signal(client =>
                        {
                            IPAddress addr = (client.Client.RemoteEndPoint as IPEndPoint).Address;

                            var bus = _dicBus.tryGetValue(addr);
                            // Clients are rejected if the channel stopped in the meantime or if
                            // their IP address has no registered bus.
                            if (_bRunning && (bus != null))
                            {
                                log("[ATP] CH {0} клиент {1} подключен", _addr, addr);
                                // The bus keys incoming lines by full remote endpoint, address and
                                // port.
                                bus.addLine(client);
                            }
                            else
                            {
                                log("[ATP] CH {0} клиент {1} отклонён", _addr, addr);
                                client.Close();
                            }
                        }, t.Result);
                    }
                    else
                    {
                        // When an accept fails, the listener is restarted through the background
                        // thread, unless it was stopped on purpose and already replaced.
                        log(t.Exception);
                        _thread.signal(() =>
                        {
                            if (_bRunning && server == _tcpServer)
                            {
                                processStop();
                                processStart();
                            }
                        });
                    }
                });
        }

        /// <summary>
        /// Обработка принятых сообщений шинами
        /// </summary>
        /// <param name="bus_"></param>
        /// <param name="msg_"></param>
        private void onMessageReceived(Bus bus_, NetworkMessage msg_)
        {
            trace($"[ATP] CH {_addr} получено сообщение");
            // Called by a bus for each decoded frame; the message is only queued, and consumers
            // take it from Received.
            _queIncoming.Enqueue(msg_);
        }

        /// <summary>
        /// Сообщить в регистратор
        /// </summary>
        /// <param name="sFmt_"></param>
        /// <param name="arPrm_"></param>
        private void log(string sFmt_, params object[] arPrm_)
        {
            Log?.log(sFmt_, arPrm_);
        }

        /// <summary>
        /// Сообщить в регистратор
        /// </summary>
        /// <param name="exc_"></param>
        private void log(Exception exc_)
        {
            // Formatting the exception text is skipped when there is no logger.
            if (Log != null)
                log("[ATP] CH {0} EXCEPTION: {1}{2}{3}", _addr, exc_.Message, Environment.NewLine, exc_);
        }

        /// <summary>
        /// Сообщить в регистратор (Trace)
        /// </summary>
        /// <param name="sFmt_"></param>
        /// <param name="arPrm_"></param>
        private void trace(string sFmt_, params object[] arPrm_)
        {
            Trace?.log(sFmt_, arPrm_);
        }



        /// <summary>
        /// Проверка передачи
        /// </summary>
        [Conditional("DEBUG")]
        public static void testConnection()
        {
            // Fills 50,000,000 ints with their own index, which makes 200,000,000 bytes, so every
            // received value can be checked against its position.
            int[] arn = new int[50000000];
            for (int i = 0; i < arn.Length; i++) arn[i] = i;
            byte[] arbt = new byte[arn.Length * 4];
            Buffer.BlockCopy(arn, 0, arbt, 0, arbt.Length);
            int nTotalBytesSent = 0;
            int[] arnResult = new int[arn.Length];
            int nResultOffset = 0;

            Random rnd = new Random();
            var rndRecv = new Random();

            var server = new TcpListener(IPAddress.Loopback, 12345);
            server.Start();
            TcpClient clientServer = null;
            // The server-side socket of the loopback pair is stored by this continuation.
            var tc = server.AcceptTcpClientAsync().ContinueWith(t => clientServer = t.Result);
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, 12345);

            var th1 = new BackThread();
            var th2 = new BackThread();
            th1.start();
            th2.start();
            if (client != null && clientServer != null)
            {
                Connection s = new Connection(clientServer, th1);
                Connection c = new Connection(client, th2);
                // The handler returns nLen_ and so consumes every byte; the Connection's parse
                // loop ends after one call per read.
                c.WhenReceived += (s_, arbt_, nOff_, nLen_) =>
                {
                    switch (rndRecv.Next(0, 3))
                    {
                        case 0:
                            break;
                        case 1:
                            break;
                        case 2:
                            break;
                    }

                    if (nLen_ > 0)
                    {
                        // Received bytes are copied straight into the int array at the running
                        // byte offset.
                        Buffer.BlockCopy(arbt_, nOff_, arnResult, nResultOffset, nLen_);
                        nResultOffset += nLen_;
                    }
                    // Checks the last complete int. After 10 bytes, for example, 10 / 4 = 2 ints
                    // have arrived, so arnResult[1] must equal 1.
                    Debug.Assert(nResultOffset < 4 || arnResult[(nResultOffset / 4) - 1] == ((nResultOffset / 4) - 1));
                    return nLen_;
                };
                while (nTotalBytesSent < arbt.Length)
                {
                    // Each chunk is 1 to 99,999 bytes, cut short at the end so the total is
                    // exactly the array length.
                    int length = rnd.Next(1, 100000);
                    if ((nTotalBytesSent + length) > arbt.Length)
                        length = arbt.Length - nTotalBytesSent;
                    s.send(arbt, nTotalBytesSent, length);
                    nTotalBytesSent += length;
                    Console.Write($"{nTotalBytesSent}\t{nResultOffset}\r\t");
                }

                // Polls every 500 ms until all 200,000,000 bytes have arrived, printing the sent
                // and received counts.
                while (nResultOffset < (arnResult.Length * 4))
                {
                    Task.Delay(500).Wait();
                    Console.Write($"{nTotalBytesSent}\t{nResultOffset}\r\t");
                }
            }
            client.Close();
            server.Stop();
            th1.stop();
            th2.stop();
            // Ends the whole process once the test finishes.
            Environment.Exit(0);
        }
    }
}
