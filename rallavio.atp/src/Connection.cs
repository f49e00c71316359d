using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using rallavio.utils;

namespace rallavio.atp
{
    internal class Connection
    {
        /// <summary>
        /// IP-адрес хоста
        /// </summary>
        public IPEndPoint HostAddress { get { return _addr; } }

        /// <summary>
        /// Соединен?
        /// </summary>
        public bool IsConnected { get { return _client?.Connected??false; } }

        /// <summary>
        /// Обработчик "Получены данные"
        /// </summary>
        /// <param name="arbt_"></param>
        /// <param name="nBytes_"></param>
        /// <returns>Количество использованных данных из буфера</returns>
        public delegate int dProcessReceived(Connection sender_, byte[] arbt_, int nOffset_, int nBytes_);
        /// <summary>
        /// Событие "Получены данные"
        /// </summary>
        public event dProcessReceived WhenReceived;

        /// <summary>
        /// Обработчик "Закрыто"
        /// </summary>
        /// <param name="exc_">Причина закрытия. От пира = null</param>
        public delegate void dHandleClose(Connection sender_, Exception exc_);
        /// <summary>
        /// событие "закрыто"
        /// </summary>
        public event dHandleClose WhenClosed;

        /// <summary>
        /// Закрытие соединения
        /// </summary>
        public void close()
        {
            doClose();
        }

        /// <summary>
        /// Отправить данные.
        /// </summary>
        /// <param name="arbt_"></param>
        /// <param name="nOffset_"></param>
        /// <param name="nLength_"></param>
        public Task<bool> send(byte[] arbt_, int nOffset_ = 0, int nLength_ = 0)
        {
            if (arbt_ == null)
                throw new ArgumentNullException("arbt_");
            if (nOffset_ < 0)
                throw new ArgumentException("nOffset_");
            // A length of 0 means the whole array, so a non-zero offset with length 0 throws
            // unless the offset is 0.
            if (nLength_ == 0)
                nLength_ = arbt_.Length;
            if (nLength_ <= 0)
                throw new ArgumentException("nLength_");
            if ((nOffset_ + nLength_) > arbt_.Length)
                throw new ArgumentException("arbt_");

            return _threadSend.signal(() =>
             {
                 bool result = false;
                 if (_client != null)
                 {
                     try
                     {
                         Interlocked.Add(ref counterWrite, nLength_);
                         // Writes are serialised on their own thread. Each write is awaited before
                         // the next queued one starts.
                         var t = _client.GetStream().WriteAsync(arbt_, nOffset_, nLength_, _cancel.Token);
                         t.Wait();
                         result = t.Status.HasFlag(TaskStatus.RanToCompletion);
                     }
                     catch (Exception exc)
                     {
                         doClose(exc);
                     }
                 }
                 return result;
             });
        }

        /// <summary>
        /// Поставить данные в очередь на отправку
        /// </summary>
        public void enqueueSend(byte[] arbt_)
        {
            _queSend.Enqueue(arbt_);
        }

        private Stopwatch watch = new Stopwatch();
        private long counterWrite = 0;
        private long counterRead = 0;
        private double speedMaxWrite = 0;
        private double speedMaxRead = 0;

        /// <summary>
        /// Хост
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// Адрес хоста
        /// </summary>
        private IPEndPoint _addr;
        /// <summary>
        /// Поток обработки событий
        /// </summary>
        private BackThread _thread;
        /// <summary>
        /// Размер буфера приема пакетов
        /// </summary>
        private const int _cnBufLen = 4096;
        /// <summary>
        /// Полученные данные
        /// </summary>
        private byte[] _arbtBuf = new byte[0];
        /// <summary>
        /// Смещение свежих входных данных в буфере.
        /// </summary>
        private int _nOffset = 0;
        /// <summary>
        /// Источник отмены активности по потоку данных
        /// </summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Поток для отправки данных
        /// </summary>
        private BackThread _threadSend = new BackThread();
        /// <summary>
        /// Очередь на асинхронную отправку данных
        /// </summary>
        private SafeQueue<byte[]> _queSend = new SafeQueue<byte[]>();
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="client_"></param>
        /// <param name="thread_"></param>
        public Connection(TcpClient client_, BackThread thread_)
        {
            if (client_ == null)
                throw new ArgumentNullException("client_");
            if (thread_ == null)
                throw new ArgumentNullException("thread_");

            _client = client_;
            _addr = _client.Client.RemoteEndPoint as IPEndPoint;
            _thread = thread_;

            _thread.signal(doRead);

            _threadSend.start();
            _threadSend.WhenExceptionThrown += (s, e) => doClose(e.Exception);

            watch.Start();
            Task.Run(() =>
            {
                while (!_cancel.IsCancellationRequested)
                {
                    try
                    {
                        // Every 5 seconds the read and write rates are logged in kB/s, with the
                        // peaks kept. For example, 51,200 bytes in 5 s gives 10.0 kB/s.
                        Task.Delay(5000).Wait();
                        double w = counterWrite / (watch.Elapsed.TotalSeconds*1024);
                        double r = counterRead / (watch.Elapsed.TotalSeconds * 1024);
                        speedMaxWrite = Math.Max(w, speedMaxWrite);
                        speedMaxRead = Math.Max(r, speedMaxRead);
                        if( (w>1) || (r>1) )
                            Debug.WriteLine($"{_client?.Client?.RemoteEndPoint} write: {w:0.0}kB/s read: {r:0.0}kB/s max: {speedMaxWrite:0.0}/{speedMaxRead:0.0}");
                        // Adding the negated current value resets the counter.
                        Interlocked.Add(ref counterWrite, -counterWrite);
                        Interlocked.Add(ref counterRead, -counterRead);
                        watch.Restart();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Запрос чтения
        /// </summary>
        private async Task doRead()
        {
            if (_client != null)
            {
                var stream = _client.GetStream();
                // The token source is captured once, so a read started before doClose sees that
                // cancellation.
                var cancel = _cancel;
                if ((stream != null) && !cancel.IsCancellationRequested)
                {
                    byte[] arbt = new byte[_cnBufLen];
                    int n;
                    try
                    {
                        n = await stream.ReadAsync(arbt, 0, arbt.Length, cancel.Token);
                    }
                    catch (Exception exc)
                    {
                        // A failed read closes the connection, unless a close caused it.
                        if (!cancel.IsCancellationRequested)
                            doClose(exc);
                        return;
                    }
                    if ((n > 0) && !cancel.IsCancellationRequested)
                    {
                        Interlocked.Add(ref counterRead, n);
                        var task = _thread.signal(() =>
                        {
                            // The new chunk is appended to the unconsumed remainder, and parsing
                            // restarts at offset 0 of the combined buffer.
                            _arbtBuf = _arbtBuf.ringAppend(arbt, _nOffset, n);
                            _nOffset = 0;

                            bool b;
                            do
                            {
                                n = _arbtBuf.Length - _nOffset;
                                // With no subscriber, everything counts as consumed. The loop
                                // keeps going until a handler returns 0 or the buffer is used up.
                                n = WhenReceived?.Invoke(this, _arbtBuf, _nOffset, n) ?? n;
                                _nOffset += n;
                                b = ((n != 0) && ((_arbtBuf.Length - _nOffset) > 0));
                            } while (b);
                        });
                        // The next read is posted without waiting for the processing on _thread,
                        // but that processing runs in order on that thread.
                        task = doRead();
                    }
                    // Zero bytes: the remote side closed the connection.
                    else if (n == 0)
                        doClose();
                }
            }
        }

        /// <summary>
        /// Выполняет закрытие соединения
        /// </summary>
        /// <param name="exc_">Исключение - описание причины закрытия</param>
        private void doClose(Exception exc_ = null)
        {
            // Closed once: a failing send or read after close raises nothing more.
            if (_cancel.IsCancellationRequested)
                return;
            watch.Stop();
            // Cancelling stops the read loop and the rate logger. WhenClosed is raised even if
            // Close throws.
            _cancel.Cancel();
            _threadSend.stop();
            try { _client?.Close(); }
            catch { }
            finally
            {
                WhenClosed?.Invoke(this, exc_);
                _client = null;
            }
        }
    }
}
