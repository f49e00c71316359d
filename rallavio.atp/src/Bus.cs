using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using rallavio.utils;

namespace rallavio.atp
{
    /// <summary>
    /// Ведет список входящих и исходящих TCP-соединений (Line) с удалённым хостом.
    /// </summary>
    internal class Bus
    {
        /// <summary>
        /// Обработчик сообщения
        /// </summary>
        /// <param name="bus_"></param>
        /// <param name="msg_"></param>
        public delegate void dMessageReceived(Bus bus_, NetworkMessage msg_);

        /// <summary>
        /// Адрес удалённого хоста
        /// </summary>
        private IPEndPoint _addrRemote;

        /// <summary>
        /// Адрес локального интерфейса
        /// </summary>
        private IPEndPoint _addrLocal;
        /// <summary>
        /// Адрес локального интерфейса.
        /// </summary>
        public IPEndPoint LocalAddr
        {
            // The setter reopens the bus only when it was already open, that is, the old address
            // was set and activity is not cancelled; assigning the first address never opens it.
            get { return _addrLocal; }
            set
            {
                if (_addrLocal != value)
                {
                    // The open state must be read before the field changes, because after the
                    // assignment the old value is gone.
                    bool bOpened = (_addrLocal != null) && !_cancelActivity.IsCancellationRequested;
                    _addrLocal = value;
                    if (bOpened)
                    {
                        close();
                        open();
                    }
                }
            }
        }
        /// <summary>
        /// Адрес удалённого хоста
        /// </summary>
        public IPEndPoint RemoteAddr
        {
            get { return _addrRemote; }
            set
            {
                if (_addrRemote != value)
                {
                    // The same rule as for the local address: only an already open bus is closed
                    // and reopened, and an equal value is ignored.
                    bool bOpened = (_addrRemote != null) && !_cancelActivity.IsCancellationRequested;
                    _addrRemote = value;
                    if (bOpened)
                    {
                        close();
                        open();
                    }
                }
            }
        }


        /// <summary>
        /// Возвращает коллекцию приоритетов
        /// 0 - приоритет для входящих пакетов
        /// </summary>
        public IEnumerable<int> Priorities
        {
            get { return _dicOut.Keys.ToArray(); }
        }

        /// <summary>
        /// Журнал. Диагностическая информация. (опционально)
        /// </summary>
        public ILogger Log { get; set; }

        /// <summary>
        /// Активные входящие подключения
        /// Адрес подключившегося клиента - соединение.
        /// Ведется для ведения базы адресов подключённых клиентов.
        /// </summary>
        private ConcurrentDictionary<IPEndPoint, Line> _dicIn = new ConcurrentDictionary<IPEndPoint, Line>();

        /// <summary>
        /// Установленные исходящие подключения
        /// </summary>
        private ConcurrentDictionary<int, Line> _dicOut = new ConcurrentDictionary<int, Line>();

        /// <summary>
        /// Источник отмены активности на шине: передачи данных и приёма входящих.
        /// </summary>
        private CancellationTokenSource _cancelActivity = new CancellationTokenSource();

        /// <summary>
        /// Задача потока управления нестабильными соединениями.
        /// </summary>
        private Task _taskHandle = Task.FromResult(0);

        /// <summary>
        /// Событие "Получено сообщение"
        /// </summary>
        public event dMessageReceived WhenMessageReceived;

        /// <summary>
        /// Создание объекта
        /// </summary>
        public Bus()
        {
            // The source starts out cancelled, so that the bus counts as closed until open()
            // replaces it, and handle() does nothing before then.
            _cancelActivity.Cancel();
            // Priority 0 is always present. send() falls back to it, and removePriority() refuses
            // to delete it.
            addPriority(0);
        }

        /// <summary>
        /// Добавление входящего соединения
        /// </summary>
        /// <param name="client_"></param>
        public void addLine(TcpClient client_)
        {
            // Incoming lines are keyed by the full remote endpoint, address and port. A second
            // connection from the same endpoint is ignored, and the client passed in is left as it
            // is.
            if (!_dicIn.ContainsKey((IPEndPoint)client_.Client.RemoteEndPoint))
            {
                var line = new Line(client_);
                _dicIn[line.HostAddress] = line;
                line.WhenClosed += onLineInClosed;
                line.WhenReceived += onDataReceived;
                Log?.log($"[ATP] {this}.addLine({line.HostAddress})");
            }
        }

        /// <summary>
        /// Задача: управление исходящими соединениями, попытки их поддержания в работоспособном состоянии.
        /// </summary>
        private void handle()
        {
            if (!_cancelActivity.IsCancellationRequested)
            {
                var list = new List<Task>();
                // The one-second delay keeps each cycle at least one second long, even when there
                // is nothing to reconnect.
                list.Add(Task.Delay(1000, _cancelActivity.Token));

                #region Проверка входящих соединений, удаление неактивных
                // The keys are copied first, because lines can be removed while this loop runs.
                foreach (var remote in _dicIn.Keys.ToArray())
                {
                    var line = _dicIn.tryGetValue(remote);
                    if ((line != null) && !line.IsConnected)
                    {
                        _dicIn.TryRemove(remote, out line);
                        if (line != null)
                            line.close();
                    }
                }
                #endregion
                #region Проверка исходящих соединений, попытки восстановления
                var arnPriorities = _dicOut.Keys.ToArray();
                for (int nIndex = 0; nIndex < arnPriorities.Length; nIndex++)
                {
                    var nPriority = arnPriorities[nIndex];
                    var line = _dicOut.tryGetValue(nPriority);
                    // A dead outgoing line is closed here, but it stays in the dictionary until a
                    // new connection replaces it.
                    if ((line != null) && !line.IsConnected)
                    {
                        line.close();
                        line = null;
                    }
                    if (line == null)
                    {
                        // Binding to port 0 lets the system choose a free local port for each
                        // outgoing connection on the local interface.
                        var client = new TcpClient(new IPEndPoint(LocalAddr.Address, 0));
                        var t = client.ConnectAsync(RemoteAddr.Address, RemoteAddr.Port)
                            .ContinueWith(a =>
                            {
                                // Each pass of the loop declares its own nPriority, so the
                                // continuation stores the new line under the priority of its own
                                // pass.
                                if (a.Status == TaskStatus.RanToCompletion)
                                {
                                    line = new Line(client);
                                    _dicOut[nPriority] = line;
                                    line.WhenClosed += onLineOutClosed;
                                    line.WhenReceived += onDataReceived;
                                }
                            }, _cancelActivity.Token);
                        list.Add(t);
                    }
                }
                #endregion

                // The next cycle runs only after the delay and every connect attempt have
                // finished. Chaining it onto _taskHandle keeps the cycles in strict sequence, and
                // cancellation ends the chain.
                Task.Factory.ContinueWhenAll(list.ToArray(), _ => _taskHandle = _taskHandle.ContinueWith(t => handle(), _cancelActivity.Token), _cancelActivity.Token);
            }
        }

        /// <summary>
        /// Обработка полученных данных, сброс обработанных данных
        /// </summary>
        /// <param name="arbt_"></param>
        /// <returns>кол-во обработанных байт данных</returns>
        private int onDataReceived(Line sender_, byte[] arbt_, int nOffset_, int nBytes_)
        {
            int nProcessed = 0;
            // Data is framed for this bus's incoming and outgoing lines. For any other sender
            // nothing is consumed, and the returned 0 stops the caller's parse loop.
            if (_dicIn.ContainsKey(sender_.HostAddress) || _dicOut.Values.Contains(sender_))
            {
                // A frame is a 0 marker byte, then a 4-byte big-endian length, then a type byte,
                // then data. The length counts the type byte plus the data.
                int nIndex = arbt_.indexOf((byte)0, nOffset_, nBytes_);
                // The marker needs at least 4 bytes after it in the buffer before the length can
                // be read. Without that, nothing is consumed and the bytes wait for more input.
                if ((nIndex != -1) && (nIndex < (nOffset_ + nBytes_ - 4)))
                {
                    // For example, the bytes 00 00 00 03 give a length of 3: one type byte and two
                    // data bytes, so the whole frame is 8 bytes.
                    int nMsgLength = (arbt_[nIndex + 1] << 24) | (arbt_[nIndex + 2] << 16) | (arbt_[nIndex + 3] << 8) | arbt_[nIndex + 4];
                    int nAvailable = (nOffset_ + nBytes_) - nIndex - 5;
                    // A negative length, which means the top bit of the first length byte is set,
                    // cannot be real. Everything up to and including the marker is skipped so the
                    // scan can resync on the next zero byte.
                    if (nMsgLength < 0)
                    {
                        nProcessed = (nIndex - nOffset_) + 1;
                    }
                    else if (Math.Max(nMsgLength, 1) <= nAvailable)
                    {
                        NetworkMessage msg = new NetworkMessage
                            {
                                Address = sender_.HostAddress.Address,
                                MessageType = (MessageType)(arbt_[nIndex + 5]),
                                Data = nMsgLength > 0 ? arbt_.mid(nIndex + 6, nMsgLength - 1) : new byte[0]
                            };
                        WhenMessageReceived?.Invoke(this, msg);
                        // This count includes any bytes before the marker. In the example above,
                        // with the marker first, it returns 8.
                        nProcessed = (nIndex - nOffset_) + nMsgLength + 5;
                    }
                    else
                    {
                        // The frame is incomplete. Only the bytes before the marker are dropped,
                        // and the frame is kept for the next read. If the marker is the first
                        // byte, this returns 0 and parsing waits.
                        nProcessed = (nIndex - nOffset_);
                    }
                }
            }
            return nProcessed;
        }

        /// <summary>
        /// Обработка закрытия Line-соединения
        /// </summary>
        /// <param name="sender_"></param>
        /// <param name="exc_"></param>
        private void onLineInClosed(Line sender_, Exception exc_)
        {
            if (_dicIn.ContainsKey(sender_.HostAddress))
            {
                Log?.log($"[ATP] Bus.onLineInClosed({ sender_.HostAddress}) {exc_}");
                Line s;
                if (_dicIn.TryRemove(sender_.HostAddress, out s))
                {
                    s.WhenClosed -= onLineInClosed;
                    s.WhenReceived -= onDataReceived;
                }
            }
        }

        /// <summary>
        /// Обработка закрытия Line-соединения
        /// </summary>
        /// <param name="sender_"></param>
        /// <param name="exc_"></param>
        private void onLineOutClosed(Line sender_, Exception exc_)
        {
            // The slot is found by the line itself; slots still waiting for a line hold null.
            var p = _dicOut.FirstOrDefault(_ => _.Value == sender_);
            if (p.Value != null)
            {
                Log?.log($"[ATP] Bus.onLineOutClosed({sender_.HostAddress}) {exc_}");

                Line s = p.Value;
                // The priority key is kept with a null value, so the maintenance cycle will
                // reconnect this slot.
                _dicOut[p.Key] = null;
                s.WhenClosed -= onLineOutClosed;
                s.WhenReceived -= onDataReceived;
            }
        }

        /// <summary>
        /// Добавление приоритета (необходимости иметь отдельный канал).
        /// При создании создаётся приоритет 0 - обслуживание входящих пакетов.
        /// </summary>
        public void addPriority(int nPriority_)
        {
            if (!_dicOut.ContainsKey(nPriority_))
            {
                // A null value means the priority needs a connection that is not established yet.
                // The maintenance cycle fills it in.
                _dicOut[nPriority_] = null;
            }
        }

        /// <summary>
        /// Удаление приоритета (необходимости иметь отдельный канал).
        /// Приоритет "0" - базовый, используется для обслуживания входящих пакетов, удаляться не может.
        /// </summary>
        public void removePriority(int nPriority_)
        {
            if (nPriority_ != 0)
            {
                Line l;
                if (_dicOut.TryRemove(nPriority_, out l))
                {
                    if (l != null)
                        l.close();
                }
            }
        }

        /// <summary>
        /// Открытие соединения.
        /// </summary>
        public void open()
        {
            if ((_addrLocal != null) && (_addrRemote != null))
            {
                // A fresh source makes IsCancellationRequested false again, which the address
                // setters read as "open".
                _cancelActivity = new CancellationTokenSource();
                lock (_taskHandle)
                {
                    // The maintenance loop is chained after any earlier task, so two loops never
                    // run handle() at the same time.
                    _taskHandle = _taskHandle.ContinueWith(t => handle());
                }
                Log?.log($"[ATP] {this}.open()");
            }
        }

        /// <summary>
        /// Закрытие соединения.
        /// </summary>
        public void close()
        {
            // Cancelling first stops the maintenance chain and any pending connect continuations
            // before the lines are closed.
            _cancelActivity.Cancel();

            // закрыть входящие соединения
            {
                var arr = _dicIn.Values.ToArray();
                // The dictionary is cleared before the lines are closed. Their close handlers then
                // find no entry and leave it unchanged.
                _dicIn.Clear();
                foreach (var l in arr)
                    l.close();
            }
            // закрыть исходящие соединения
            foreach (var n in _dicOut.Keys.ToArray())
            {
                Line l = _dicOut.tryGetValue(n);
                if (l != null)
                {
                    // The priority slots stay in the dictionary as null, so a later open()
                    // reconnects every registered priority.
                    _dicOut[n] = null;
                    l.close();
                }
            }
            Log?.log($"[ATP] {this}.close()");
        }

        /// <summary>
        /// Отправить данные
        /// </summary>
        /// <param name="msg_"></param>
        /// <param name="nPriority_"></param>
        public void send(NetworkMessage msg_, int nPriority_ = 0)
        {
            // Lookup order: the line for the requested priority, then priority 0, then any
            // incoming line. If none is found, the message is dropped without any signal.
            Line c = _dicOut.tryGetValue(nPriority_);
            if (c == null)
            {
                c = (nPriority_ == 0) ? null : _dicOut.tryGetValue(0);
                if (c == null)
                {
                    c = _dicIn.Values.FirstOrDefault(_ => _ != null);
                }
            }

            if (c != null)
            {
                var t = c.send(msg_.Bytes);
            }
        }

        public override string ToString()
        {
            return $"Bus[{LocalAddr}->{RemoteAddr}]";
        }
    }
}
