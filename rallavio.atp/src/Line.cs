/*
 * Wraps a connected TcpClient as a line that reads and writes raw bytes. The constructor starts a
 * self-renewing read chain and a background loop that logs throughput every five seconds. Each
 * read chunk is added to a shared buffer and offered to WhenReceived, which reports how many bytes
 * it consumed. A remote close or any read or send failure runs doClose, which cancels the shared
 * token that stops reads, sends and the logging loop, closes the client and raises WhenClosed
 * once.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.atp
{
    internal class Line
    {
        /// <summary>
        /// Bytes written and bytes read since the last five-second sample; the logging loop zeroes
        /// both after each sample.
        /// </summary>
        private System.Int64 counterWrite = 0;
        private System.Int64 counterRead = 0;

        /// <summary>
        /// Highest kB/s seen in any sample over the line's life, used only in the log text.
        /// </summary>
        private System.Double speedMaxWrite = 0;
        private System.Double speedMaxRead = 0;

        /// <summary>
        /// Captured in the constructor, so it stays readable after doClose drops the client.
        /// </summary>
        public IPEndPoint HostAddress { get { return _addr; } }
        public bool IsConnected { get { return _client?.Connected ?? false; } }

        /// <summary>
        /// Returns the number of bytes consumed from nOffset_; returning 0 leaves the rest buffered
        /// until more data arrives.
        /// </summary>
        public delegate Int32 dProcessReceived(Line sender_, Byte[] arbt_, Int32 nOffset_, Int32 nBytes_);
        public event dProcessReceived WhenReceived;

        public delegate void dHandleClose(Line sender_, Exception exc_);
        public event dHandleClose WhenClosed;

        public void close() => doClose();

        /// <summary>
        /// Returns true only when the write ran to completion; after close it returns false without
        /// writing, and a failed write closes the line and also returns false.
        /// </summary>
        public async Task<bool> send(Byte[] arbt_, Int32 nOffset_ = 0, Int32 nLength_ = 0)
        {
            if (arbt_ == null)
                throw new ArgumentNullException(nameof(arbt_));
            if (nOffset_ < 0)
                throw new ArgumentException(nameof(nOffset_));

            // A length of 0 means the whole array, so with a 10-byte array and offset 0 all 10
            // bytes go out, while offset 2 with length 0 asks for 12 bytes and throws below.
            if (nLength_ == 0)
                nLength_ = arbt_.Length;

            if (nLength_ <= 0)
                throw new ArgumentException(nameof(nLength_));

            if (nOffset_ + nLength_ > arbt_.Length)
                throw new ArgumentException(nameof(arbt_));

            Boolean bOK = false;
            if (!_cancel.IsCancellationRequested)
            {
                try
                {
                    // Counted before the write, so the rate sample includes bytes still in flight.
                    Interlocked.Add(ref counterWrite, nLength_);
                    Task tSend = _client.GetStream().WriteAsync(arbt_, nOffset_, nLength_, _cancel.Token);
                    await tSend;
                    bOK = tSend.Status.HasFlag(TaskStatus.RanToCompletion);
                }
                catch (System.Exception e)
                {
                    doClose(e);
                }
            }
            return bOK;
        }

        Stopwatch watch = new Stopwatch();

        public Line(TcpClient client_)
        {
            if (client_ == null)
                throw new ArgumentNullException(nameof(client_));

            _client = client_;
            // We don't want endless waits for bad lines
            _client.Client.setTcpKeepAlive(10000u, 1000u);
            _addr = _client.Client.RemoteEndPoint as IPEndPoint;
            // Started and not awaited; each completed read issues the next one.
            Task tRead = doRead();

            watch.Start();

            Task
            .Run(() =>
            {
                while (!_cancel.IsCancellationRequested)
                {
                    try
                    {
                        // Each pass sleeps five seconds, then turns the counters into kB/s: 51200
                        // bytes over 5 s gives 51200 / (5 * 1024) = 10.
                        Task.Delay(5 * 1000).Wait();                        

                        System.Double speedWrite = counterWrite / (watch.Elapsed.TotalSeconds * 1024d);
                        System.Double speedRead = counterRead / (watch.Elapsed.TotalSeconds * 1024d);

                        speedMaxWrite = Math.Max(speedWrite, speedMaxWrite);
                        speedMaxRead = Math.Max(speedRead, speedMaxRead);

                        // Lines below 1 kB/s in both directions are not logged.
                        if (speedWrite > 1 || speedRead > 1)
                            Debug.WriteLine($"{(_client?.Client?.RemoteEndPoint)} write: {speedWrite:0.0}kB/s read: {speedRead:0.0}kB/s max: {speedMaxWrite:0.0}/{speedMaxRead:0.0}");

                        // Subtracting the current value brings each counter back to zero, and the
                        // restarted watch times the next sample.
                        Interlocked.Add(ref counterWrite, -counterWrite);
                        Interlocked.Add(ref counterRead, -counterRead);
                        watch.Restart();
                    }
                    catch { }
                }
            });

        }
        /// <summary>
        /// Each completed read starts the next one, so one read is outstanding at a time; a
        /// cancellation ends the chain, and a zero-byte read (the remote side closed) or a failed
        /// read closes the line, so that its bus connects again.
        /// </summary>
        private async Task doRead()
        {
            NetworkStream stream = _client?.GetStream();
            var cancel = _cancel;

            if (stream != null && !cancel.IsCancellationRequested)
            {
                Byte[] arbt = new Byte[_cnBufLen];
                Int32 n;
                try
                {
                    n = await stream.ReadAsync(arbt, 0, arbt.Length, cancel.Token);
                }
                catch (Exception e)
                {
                    // A failed read closes the line, unless a close caused it.
                    if (!cancel.IsCancellationRequested)
                        doClose(e);
                    return;
                }
                // Only a positive count is handed on; if the line was cancelled while data
                // arrived, the chain stops here.
                if (n > 0 && !cancel.IsCancellationRequested)
                {
                    Interlocked.Add(ref counterRead, n);
                    // handleRead is not awaited, so the next read is issued at once; _semRecv lets
                    // the handlers use the shared buffer one at a time.
                    Task tRead = handleRead(arbt, n);
                    Task t = doRead();
                }
                else if (n == 0)
                    doClose();
            }
        }

        /// <summary>
        /// Appends a chunk to the pending buffer and keeps offering the unconsumed tail to
        /// WhenReceived until it consumes nothing or nothing is left.
        /// </summary>
        private async Task handleRead(Byte[] arbt_, Int32 nBytes_)
        {
            await _semRecv.WaitAsync(_cancel.Token);
            try
            {
                _arbtBuf = _arbtBuf.ringAppend(arbt_, _nOffset, nBytes_);
                // Scanning of the returned buffer restarts at its first byte.
                _nOffset = 0;

                do
                {
                    nBytes_ = _arbtBuf.Length - _nOffset;
                    // With no subscriber the whole remainder counts as consumed. Example: with 10
                    // pending bytes, a handler returning 4 then 6 moves the offset to 10 and the
                    // loop ends; returning 0 after the 4 leaves six bytes for the next chunk.
                    nBytes_ = WhenReceived?.Invoke(
                            this,
                            _arbtBuf,
                            _nOffset,
                            nBytes_
                        ) ?? nBytes_;
                    _nOffset += nBytes_;

                } while (nBytes_ != 0 && (_arbtBuf.Length - _nOffset) > 0);
            }
            finally
            {
                _semRecv.Release();
            }
        }

        private void doClose(Exception exc_ = null)
        {
            // Closed once: a failing send or read after close raises nothing more.
            if (_cancel.IsCancellationRequested)
                return;
            watch.Stop();
            // Cancelling before closing the client lets a read that fails because of this close
            // see the cancellation and skip a second close.
            _cancel.Cancel();
            try
            {
                _client?.Close();
            }
            catch { }

            // Handlers run before _client is cleared; after the next line IsConnected reports
            // false.
            WhenClosed?.Invoke(this, exc_);
            _client = null;
        }

        /// <summary>
        /// Size of each read buffer, so one read delivers at most 4096 bytes.
        /// </summary>
        private const Int32 _cnBufLen = 4096;

        /// <summary>
        /// Received bytes not yet consumed; _nOffset marks how far WhenReceived has consumed them.
        /// </summary>
        private Byte[] _arbtBuf = new Byte[0];
        private Int32 _nOffset = 0;
        private TcpClient _client;
        private IPEndPoint _addr;
        /// <summary>
        /// Cancelled only by doClose; it doubles as the closed flag checked by send, doRead, the
        /// logging loop and doClose itself.
        /// </summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private SemaphoreSlim _semSend = new SemaphoreSlim(1, 1);
        private SemaphoreSlim _semRecv = new SemaphoreSlim(1, 1);
    }
}
