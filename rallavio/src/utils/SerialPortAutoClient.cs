/*
 * Keeps a serial port open in the background, passing the open, close, read and write steps to one
 * private SmartThread through signal, and reopens the port when it drops. open sets the status to
 * Opening and calls checkOpening, which builds the SerialPort at 9600 baud, 8 data bits, one stop
 * bit and no parity, starts an async read, and schedules itself again a second later while the
 * status is not Closed. Received bytes collect in a buffer that WhenBytesReceived handlers consume
 * piece by piece. close cancels the pending timer and releases the port, and exceptions reported
 * by the thread also release it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.utils
{
    // Encapsulates a serial port driver
    // Closed => Opening => Opened => Closed
    public class SerialPortAutoClient
    {
        public enum PortStatus
        {
            [System.ComponentModel.Description("закрыт")]
            Closed,
            [System.ComponentModel.Description("открывается")]
            Opening,
            [System.ComponentModel.Description("открыт")]
            Opened,
        };

        // port status changed
        public event Action<PortStatus> WhenPortStatusChanged;

        /// <summary>
        /// Receives all unconsumed bytes and returns how many it used; a return of 0 or less stops
        /// the consume loop.
        /// </summary>
        public delegate int dDataProcessor(byte[] arbtData_);

        // data received from port, process them, remove processed and return number of consumed bytes
        public event dDataProcessor WhenBytesReceived;

        // exception occured in any fo methods
        public event Action<Exception> WhenExceptionThrown
        {
            add { _thread.WhenExceptionThrown += value; }
            remove { _thread.WhenExceptionThrown -= value; }
        }

        // port name to use
        public String PortName
        {
            get { return _sPortName; }
            // Null or empty names are ignored and the old name stays; a new name takes effect when
            // checkOpening next creates a SerialPort.
            set { if (_sPortName != value && !string.IsNullOrEmpty(value)) _sPortName = value; }
        }

        // port statu (close, open, opened), changes to Open if any of open-s called
        // return to Close on close (native close or error happened)
        // it is a read-only property, opened, closed, events are available to subscribe
        public PortStatus Status
        {
            get { return _status; }
            // Raises WhenPortStatusChanged only on a real change, on the thread that made it.
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    var w = WhenPortStatusChanged; if (w != null) w(_status);
                }
            }
        }

        // port is open
        public bool IsOpen
        {
            get { return _serialPort != null && _serialPort.IsOpen; }
        }

        // open port
        public Task<PortStatus> open()
        {
            return _thread.signal(() =>
            {
                // Opening a port that is not Closed first releases the current SerialPort, so
                // checkOpening builds a new one.
                if (Status != PortStatus.Closed) doClose();
                Status = PortStatus.Opening;
                checkOpening();
                return Status;
            });
        }

        // close port
        public Task<PortStatus> close()
        {
            return _thread.signal(() =>
            {
                // Status goes to Closed first, so a checkOpening tick that is already queued finds
                // Closed and does nothing; cancelling and replacing the token source stops the
                // pending timer and gives later opens a fresh token.
                Status = PortStatus.Closed;

                _cancel.Cancel();
                _cancel = new CancellationTokenSource();
                doClose();
                return Status;
            });
        }

        // send data to port
        public Task<int> send(byte[] arbtData_, int nOffset_, int nBytes_)
        {
            return Task.Factory.StartNew(() =>
            {
                // The outer task blocks on evt until the write completes or fails, then returns
                // nBytes_, which the callbacks set to 0 on failure.
                AutoResetEvent evt = new AutoResetEvent(false);
                _thread.signal(() =>
                    {
                        try
                        {
                            // When there is no stream, nBytes_ becomes 0 at once.
                            if (_stream != null) _stream.BeginWrite(arbtData_, nOffset_, nBytes_,
                                a => _thread.signal(ar =>
                                    {
                                        try { _stream.EndWrite(ar); }
                                        catch { nBytes_ = 0; }
                                        evt.Set();
                                    }, a), null);
                            else { nBytes_ = 0; evt.Set(); }
                        }
                        catch
                        {
                            // evt is set before the rethrow so the waiting task still finishes and
                            // returns 0.
                            nBytes_ = 0;
                            evt.Set();
                            throw;
                        }
                    });

                evt.WaitOne();
                return nBytes_;
            });
        }

        Thread _thread = new Thread();                                      // protective thread
        PortStatus _status = PortStatus.Closed;
        CancellationTokenSource _cancel = new CancellationTokenSource();
        SerialPort _serialPort = null;                                      // serial port driver
        string _sPortName = String.Empty;                                   // port name to open

        Stream _stream = null;                                              // port stream
        string _sData = String.Empty;                                       // received data

        // receiving bytes
        byte[] _arbtData = new byte[0];
        byte[] _arbtBuffer = new byte[4096];

        public SerialPortAutoClient()
        {
            // Any exception the thread reports releases the port but leaves Status as it was, so a
            // later checkOpening tick can reopen it.
            _thread.WhenExceptionThrown += exc => doClose();
        }

        // process received data wth callbacks
        void onRead(IAsyncResult ar_)
        {
            // A read of zero bytes means the stream has ended, so the port is released and no new
            // read is started.
            int nBytes = _stream.EndRead(ar_);
            if (nBytes == 0) { doClose(); } else
            {
                _arbtData = _arbtData.append(_arbtBuffer, nBytes);

                // The next read is started before the handlers run, so new data keeps arriving
                // while the buffer is processed.
                _stream.BeginRead(_arbtBuffer, 0, _arbtBuffer.Length,
                    ar => _thread.signal(a => onRead(a), ar),
                    null);

                var w = WhenBytesReceived;

                if (w != null)
                {
                    // With several subscribers only the last handler's count is used, as for any
                    // multicast delegate. The loop ends when the data is used up or a handler
                    // consumes nothing; e.g. 10 bytes consumed as 4 then 6 empties it, while 4
                    // then 0 keeps 6 bytes for the next read.
                    do
                    {
                        nBytes = w(_arbtData);
                        if (nBytes > 0) _arbtData = _arbtData.mid(nBytes);
                    }
                    while (_arbtData.Length > 0 && nBytes > 0);
                }
                else _arbtData = new byte[0];
            }
        }


        /// <summary>
        /// Leaves Status unchanged; only close sets Closed.
        /// </summary>
        void doClose()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                try { _serialPort.Close(); } catch { }
            }

            _serialPort = null;
            _stream = null;
            _sData = String.Empty;
        }

        void checkOpening()
        {
            if (Status != PortStatus.Closed)
            {
                // A port whose stream was opened but which is no longer open is released here, so
                // the code below creates and opens a new one.
                if (_stream != null && !_serialPort.IsOpen) doClose();

                // emergency timer, in case any port event is faulty
                // auto-send check opening ever 1 second if port is not open
                CancellationToken token = _cancel.Token;
                // The timer is scheduled before Open, so if Open throws, the next tick a second
                // later still retries.
                Task.Factory.StartNew(() => { if (!token.WaitHandle.WaitOne(1000)) _thread.signal(checkOpening); }, token);

                if (_serialPort == null)
                {
                    _serialPort = new SerialPort();
                    _serialPort.PortName = PortName;
                    _serialPort.BaudRate = 9600;
                    _serialPort.DataBits = 8;
                    _serialPort.StopBits = StopBits.One;
                    _serialPort.Parity = Parity.None;
                    _serialPort.ReadTimeout = 1000;
                    _serialPort.WriteTimeout = 1000;
                    _serialPort.Encoding = Encoding.GetEncoding("iso-8859-1");

                    Status = PortStatus.Opening;
                    _serialPort.Open();

                    _serialPort.DtrEnable = true;
                    _serialPort.RtsEnable = true;

                    // Status becomes Opened only if Open left the port open; BaseStream is then
                    // read into the 4096-byte buffer.
                    if (_serialPort.IsOpen) { Status = PortStatus.Opened; }

                    _stream = _serialPort.BaseStream;

                    _stream.BeginRead(_arbtBuffer, 0, _arbtBuffer.Length,
                        ar => _thread.signal(a => onRead(a), ar),
                        null);
                }
            }
        }

        class Thread : SmartThread
        {
            public event Action<Exception> WhenExceptionThrown;

            public Thread() : base(true, true) { }

            /// <summary>
            /// Passes every exception to WhenExceptionThrown and returns true.
            /// </summary>
            protected override bool processException(Exception exc_)
            {
                var w = WhenExceptionThrown; if (w != null) w(exc_);
                return true;
            }
        }
    }
}
