/*
 * Runs a generic TCP server that accepts connections, wraps each socket in a Client and hands the
 * received bytes to a per-connection TClient logic object. Listener setup, accepts, reads, writes
 * and disconnects are queued onto one SmartThread through signal, and completion callbacks from
 * the socket layer only re-signal that worker. start stops any previous run, starts the worker and
 * queues doStart. Each accepted connection gets an initial BeginRead, and onRead re-arms it after
 * every chunk. Sends go through doSend, whose task waits on an event that onWrite or a failure
 * sets. Optional address filters and a no-clients restart timer act on the shared client list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using rallavio;
using System.Xml.Linq;
using System.Threading.Tasks;

namespace rallavio.utils {
  //============================================================================
  // Класс TCP-сервера
  //============================================================================
  public class TCPServer<TClient> where TClient : class, TCPServer<TClient>.IClientLogic, new() {
    //--------------------------------------------------------------------------
    // Событие остановки сервера
    public Action WhenStopped;
    // Событие подключения клиента
    public Action<TClient> WhenConnected;
    //--------------------------------------------------------------------------
    public interface IClientLogic
    {
      // Ссылка на клиента
      IClient Client { get; set; }

      // Метод для обработки полученных данных
      // - На входе: полученные данные (обрабатываются только первые uBytes_ байт)
      // - На выходе: номер байта, полученного за последним. 0 - если данных недостаточно для обработки.
      UInt32 process(byte[] arbtBuffer_, UInt32 uOffset_, UInt32 uBytes_);
    }
    //--------------------------------------------------------------------------
    // Адрес для входящих подключений
    IPAddress _addr = IPAddress.Any;
    /// <summary>
    /// The listener is built from Address and Port only in doStart and restartIfNoClients, so a new
    /// value takes effect on the next start or restart.
    /// </summary>
    public IPAddress Address {
      get { return _addr; }
      set { if (!_addr.Equals(value)) { _addr = value; } }
    }

    // Порт для входящих подключений
    UInt16 _usPort = 0;
    /// <summary>
    /// With the default 0, TcpListener binds an OS-chosen port; getLogPrefix then shows the real
    /// port while the listener exists.
    /// </summary>
    public UInt16 Port {
      get { return _usPort; }
      set { if (_usPort != value) { _usPort = value; } }
    }

    // Таймаут keep-alive (мсек)
    UInt32 _uKeepAlive = 10000;
    /// <summary>
    /// Applied, together with KeepAliveTimeout, to each accepted socket through setTcpKeepAlive;
    /// the Config getter omits it when it is 0.
    /// </summary>
    public UInt32 KeepAlive {
      get { return _uKeepAlive; }
      set { if (_uKeepAlive != value) { _uKeepAlive = value; } }
    }

    // Задержка при повторных попытках провести keep-alive (мсек)
    UInt32 _uKeepAliveTimeout = 1000;
    public UInt32 KeepAliveTimeout {
      get { return _uKeepAliveTimeout; }
      set { if (_uKeepAliveTimeout != value) { _uKeepAliveTimeout = value; } }
    }

    // Установка требования к соединению использовать фильтрацию
    public Boolean UseFilters { get; set; } = false;

    // Рабочий поток сервера
    SmartThread _thread = new SmartThread(false, true);

    // Ссылка на NET-сервер
    TcpListener _tcpListener;

    // Интерфейс к протоколу.
    ILogger _log;
    /// <summary>
    /// While Log is null, both log helpers do nothing, including for caught exceptions.
    /// </summary>
    public ILogger Log
    {
      get { return _log; }
      set { _log = value; }
    }

    // Время перезапуска сервера, если к нему нет подключений
    TimeSpan? _timeRestartIfNoClients;
    /// <summary>
    /// When set, the last client disconnecting while the listener runs starts a delay of this
    /// length, after which restartIfNoClients is queued.
    /// </summary>
    public TimeSpan? RestartIfNoClients
    {
      get { return _timeRestartIfNoClients; }
      set { _timeRestartIfNoClients = value; }
    }

    // Префикс для логов
    String _sLogPrefix = "[TCP] ";
    /// <summary>
    /// Prepended by getLogPrefix; null is treated as an empty prefix.
    /// </summary>
    public string LogPrefix
    {
      get { return _sLogPrefix; }
      set { _sLogPrefix = value; }
    }

    // Список клиентов
    List<Client> _lstClients = new List<Client>();

    // Флаг трассировки
    Boolean _bTrace = false;
    //--------------------------------------------------------------------------
    // Текущая конфигурация сервера
    public XElement Config
    {
      // Attributes given as null are skipped by XElement, so defaults drop out. Example: Any
      // address, port 5000, keep-alive 10000, timeout 1000, no trace gives an element with only
      // tcp-port, keep-alive and keep-alive-timeout. A restart of 90.5 s is written as 90.
      get
      {
        return new XElement(String.Format("TcpServer-{0}", typeof(TClient).Name),
          _addr.Equals(IPAddress.Any) ? null : new XAttribute("ip-address", _addr.ToString()),
          new XAttribute("tcp-port", _usPort),
          _uKeepAlive == 0 ? null : new XAttribute("keep-alive", _uKeepAlive),
          _uKeepAliveTimeout == 0 ? null : new XAttribute("keep-alive-timeout", _uKeepAliveTimeout),
          _bTrace ? new XAttribute("trace", 1) : null,
          RestartIfNoClients.HasValue ?
            new XAttribute("restart-if-no-clients-after-seconds", (int)RestartIfNoClients.Value.TotalSeconds) : null);
      }
      // Any failure (null, wrong tag, bad IP) is logged and swallowed. Properties assigned before
      // the failing step keep their new values and later ones keep their old values. Each numeric
      // attribute is read through ext.attrValue with 0 passed as the default argument.
      set
      {
        try
        {
          if (value == null) throw new ArgumentNullException();
          // The tag must match this server's TClient type name exactly, so a config saved for a
          // server of another client type is rejected.
          if (value.Name != String.Format("TcpServer-{0}", typeof(TClient).Name))
            throw new ArgumentException("Некорректное имя XML-тэга для конфигурации.");

          var attrIP = value.Attribute("ip-address");
          // Without ip-address the server listens on all interfaces; unparsable text makes
          // IPAddress.Parse throw, which the catch below logs.
          Address = attrIP == null ? IPAddress.Any : IPAddress.Parse(attrIP.Value);
          Port = (ushort)ext.attrValue(value, "tcp-port", 0);
          KeepAlive = (uint)ext.attrValue(value, "keep-alive", 0);
          KeepAliveTimeout = (uint)ext.attrValue(value, "keep-alive-timeout", 0);

          var attrTrace = value.Attribute("trace");
          // Only the literal "1" turns tracing on; any other value, such as "true", turns it off.
          Trace = attrTrace == null ? false : attrTrace.Value == "1";

          var restartSecs = ext.attrValue(value, "restart-if-no-clients-after-seconds", 0);
          // 0 means no automatic restart; for example 300 becomes a five-minute delay.
          RestartIfNoClients = restartSecs == 0 ? default(TimeSpan?) : TimeSpan.FromSeconds(restartSecs);
        }
        catch (Exception exc) { if (Log != null) Log.log(exc); }
      }
    }

    // Признак включения трассировки
    public Boolean Trace
    {
      get { return _bTrace; }
      set { _bTrace = value; }
    }
    /// <summary>
    /// Reflects the worker thread, not the listener: a doStart that fails calls doStop but leaves
    /// the thread running.
    /// </summary>
    public Boolean IsRunning { get { return _thread.IsRunning; } }
    //--------------------------------------------------------------------------
    // Запустить/перезапустить сервер
    public async Task start() 
    {
      // Stopping first makes start act as a restart; doStart is queued only after the worker
      // thread has been started.
      await stop();
      await _thread.start();
      await _thread.signal(doStart);
    }
    //--------------------------------------------------------------------------
    // Остановить сервер
    public async Task stop() 
    {
      // doStop must run on the worker, so it is queued only while that thread runs; the thread
      // itself is stopped afterwards.
      if (_thread.IsRunning)
        await _thread.signal(doStop);
      await _thread.stop();
    }
    //--------------------------------------------------------------------------
    // Отправить данные конкретному клиенту
    public Task<UInt32> send(byte[] arbtData_, String sAddress_)
    {
      try
      {
        // Clients are matched by the string form of their remote IP, read from the caller's
        // thread; with several connections from one address, the first in the list gets the data.
        var client = _lstClients.FirstOrDefault(c => c.Address.ToString().Equals(sAddress_));
        // For a found client, the whole array is sent from offset 0; its task yields the requested
        // count, or 0 when the write fails.
        return client == null ? Task.FromResult((uint)arbtData_.Length) : client.send(arbtData_, 0, (UInt32)arbtData_.Count());
      }
      catch (Exception exc) { log(exc); return Task.FromResult<uint>(0); }
    }
    //--------------------------------------------------------------------------
    // Установка списка адресов для фильтрации
    public void setAddressFilters(List<String> lstAddressFilters_)
    {
      // The previous filters are replaced. Bad entries are logged and skipped inside
      // addAddressFilter, so the rest are still added; existing connections are not rechecked
      // here.
      _lstFilters = new List<cIPv4filter>();
      try { foreach (var sFilter in lstAddressFilters_) addAddressFilter(sFilter); }
      catch (FormatException exc) { log(exc); }
    }
    //--------------------------------------------------------------------------
    // Добавление фильтра на входящие подключения
    public void addAddressFilter(String sFilter_)
    {
      try
      {
        // Null or empty strings are ignored and duplicates are kept; a new filter only affects
        // connections accepted later.
        if (_lstFilters == null) _lstFilters = new List<cIPv4filter>();
        if (!String.IsNullOrEmpty(sFilter_)) _lstFilters.Add(new cIPv4filter(sFilter_));
      }
      catch (Exception exc) { log(exc); }
    }
    //--------------------------------------------------------------------------
    // Удаление фильтра
    public void removeAddressFilter(String sFilter_)
    {
      if(_lstFilters != null)
      {
        // Filters are removed by comparing each filter's ToString() with the given text. Connected
        // clients are then checked against the remaining filters.
        _lstFilters.RemoveAll(f => f.ToString().Equals(sFilter_));
        updateClientList();
      }
    }
    //--------------------------------------------------------------------------
    List<cIPv4filter> _lstFilters = new List<cIPv4filter>();
    //==========================================================================
    // После изменения списка разрешенных ip-адресов проверяем, нет ли клиентов 
    //          из отключенных подсетей
    //==========================================================================
    async private void updateClientList()
    {
      try
      {
        // A snapshot is iterated because disconnecting removes clients from _lstClients. With
        // UseFilters on and no filters left, every client is disconnected, since Any over an empty
        // list is false.
        foreach (var client in _lstClients.ToArray())
          if(UseFilters && !_lstFilters.Any(f => f.match(((IPEndPoint)client.TcpClient.Client.RemoteEndPoint).Address)))
              await client.disconnect();
      }
      catch (Exception exc) { log(exc); }
    }

    #region Работа в потоке рабочего объекта
    //==========================================================================
    // Запуск сервера
    //==========================================================================
    void doStart()
    {
      try
      {
        // The listener itself is passed as AsyncState, so onTcpClientAccept can ignore completions
        // from a listener that has since been stopped or replaced. On failure, doStop clears state
        // and raises WhenStopped.
        _tcpListener = new TcpListener(new IPEndPoint(Address, Port));
        _tcpListener.Start();
        _tcpListener.BeginAcceptTcpClient(ar => _thread.signal(onTcpClientAccept, ar), _tcpListener);
        log("запущен");
      }
      catch (Exception exc) { log(exc); doStop(); }
    }
    //==========================================================================
    // Остановка сервера
    //==========================================================================
    void doStop()
    {
      try
      {
        // _tcpListener is cleared before clients are dropped, so doDisconnect neither logs each
        // client nor schedules a restart during shutdown.
        var tcp = _tcpListener; _tcpListener = null;
        // A copy is iterated because doDisconnect removes each client from the list.
        _lstClients.ToList().ForEach(client => doDisconnect(client));
        if (tcp != null)
        {
          var endp = tcp.Server.LocalEndPoint;
          tcp.Stop(); log("остановлен: {0}", endp);
        }
      }
      catch (Exception exc) { log(exc); }
      finally { _lstClients.Clear(); }
      // Raised after any doStop, including one that follows a failed doStart.
      if (WhenStopped != null) WhenStopped();
    }
    //==========================================================================
    // Отключить клиента
    //==========================================================================
    void doDisconnect(Client client_)
    {
      // Removed before the count check below, so that check sees only the remaining clients.
      _lstClients.Remove(client_);
      try
      {
        // Nulling TcpClient makes a late onRead for this client do nothing and makes a repeated
        // disconnect skip the close.
        var tcp = client_.TcpClient; client_.TcpClient = null;
        if (tcp != null)
        {
          tcp.Close(); client_.Stream.Dispose(); client_.Stream = null;
        }
      }
      catch (Exception exc) { log(exc); }
      // Skipped while doStop is shutting down, because _tcpListener is already null then.
      if (_tcpListener != null)
      {
        log("отключился клиент: {0}", client_.Address);
        // restartIfNoClients checks the count again on the worker, so a client that connects
        // during the delay prevents the restart.
        if (_lstClients.Count == 0 && RestartIfNoClients.HasValue)
          Task.Delay(RestartIfNoClients.Value).ContinueWith(t => _thread.signal(restartIfNoClients));
      }
    }
    //==========================================================================
    // Перезапустить сервер, если нет подключенных клиентов
    //==========================================================================
    void restartIfNoClients()
    {
      // A fresh listener on the same Address and Port gets a new AsyncState, so the old listener's
      // pending accept callback is ignored.
      if(_lstClients.Count == 0 && _tcpListener != null)
      {
        // Перезапускаем сервер
        var endp = _tcpListener.Server.LocalEndPoint;
        _tcpListener.Stop();
        _tcpListener = new TcpListener(new IPEndPoint(Address, Port));
        _tcpListener.Start();
        _tcpListener.BeginAcceptTcpClient(ar => _thread.signal(onTcpClientAccept, ar), _tcpListener);
        log("перезапущен");
      }
    }
    //==========================================================================
    // Отправить данные клиенту
    //==========================================================================
    Task<UInt32> doSend(Client client_, Byte[] arbtBuffer_, UInt32 uOffset_, UInt32 uBytes_)
    {
      // BytesSent starts at the requested count and is set to 0 on any failure; Event releases the
      // waiting task.
      var wait = new WriteWait() { Client = client_, Event = new ManualResetEventSlim(false), BytesSent = uBytes_ };
      // BeginWrite is issued on the worker thread, and the caller gets the task back without
      // waiting for it.
      _thread.signal(() =>
      {
        try
        {
          client_.Stream.BeginWrite(arbtBuffer_, (int)uOffset_, (int)uBytes_, 
            ar => _thread.signal(onWrite, ar), wait);
          if (_bTrace) { log("отправка {0} байт клиенту {1}", uBytes_, client_.Address); }
        }
        catch (Exception exc) { log(exc); wait.BytesSent = 0; wait.Event.Set(); client_.disconnect(); }
      });
      // The returned task blocks a pool thread until the event is set. For example, a 100-byte
      // send yields 100, or 0 if BeginWrite or EndWrite throws.
      return Task.Run(() => { wait.Event.Wait(); return wait.BytesSent; });
    }
    //==========================================================================
    // Сервер подключен к клиенту
    //==========================================================================
    void onTcpClientAccept(IAsyncResult ar_)
    {
      // Completions from a stopped or replaced listener do not match the current one and are
      // ignored.
      if (_tcpListener == ar_.AsyncState)
      {
        Client client = null;
        TcpClient tcp = null;
        try
        {
          tcp = _tcpListener.EndAcceptTcpClient(ar_);

          // Сразу-же принимаем следующий входящий звонок
          _tcpListener.BeginAcceptTcpClient(ar => _thread.signal(onTcpClientAccept, ar), _tcpListener);

          // Устанавливает сетевую фильтрацию
          if (UseFilters)
          {
            // With UseFilters on, the remote address must match at least one filter; otherwise the
            // socket is dropped before any Client or logic object exists.
            if (!_lstFilters.Any(f => f.match(((IPEndPoint)tcp.Client.RemoteEndPoint).Address)))
            {
              log("Клиент {0} не находится в разрешенной подсети", ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString());
              tcp.Client.Disconnect(false);
              return;
            }
          }

          // Устанавливает параметры соединения
          tcp.Client.setTcpKeepAlive(KeepAlive, KeepAliveTimeout);

          // The Client's doSend and doDisconnect are wired to this server's methods, so its send
          // and disconnect calls run their socket work on the server's worker thread.
          client = new Client();
          client.TcpClient = tcp;
          client.Stream = tcp.GetStream();
          client.Address = (tcp.Client.RemoteEndPoint as IPEndPoint).Address;
          client.Server = this;
          client.doDisconnect = doDisconnect;
          client.doSend = doSend;

          _lstClients.Add(client);
          // TClient is created after the Client is listed, and Client is set before any read is
          // armed, so process always finds it.
          client.Logic = new TClient() { Client = client };
          log("подключился клиент: {0}", client.Address);
        }
        // A failed accept stops the server; a client whose setup failed is dropped alone.
        catch (Exception exc) { log(exc); if (tcp == null) stop(); else { _lstClients.Remove(client); tcp.Close(); } client = null; }
        // Ожидаем данные от клиента
        if(client != null)
        {
          // Reads go into the 4096-byte Buffer; each completion is re-signalled to onRead on the
          // worker.
          try { client.Stream.BeginRead(client.Buffer, 0, client.Buffer.Length, ar => _thread.signal(onRead, ar), client); }
          catch (Exception exc) { log(exc); client.disconnect(); client = null; }
        }              
        // WhenConnected is raised only after the first read was armed successfully.
        if (WhenConnected != null && client != null) WhenConnected((TClient)client.Logic);
      }
    }
    //--------------------------------------------------------------------------
    // Клиент отправил данные
    //--------------------------------------------------------------------------
    void onRead(IAsyncResult ar_)
    {
      // A null TcpClient means the client was already disconnected, so a late completion is
      // dropped.
      var client = ar_.AsyncState as Client;
      if (client.TcpClient != null)
      {
        try
        {
          var nBytes = client.Stream.EndRead(ar_);
          // A zero-byte read means the remote side closed the connection.
          if (nBytes > 0)
          {
            client.Data = client.Data.append(client.Buffer, nBytes);
            if (_bTrace) { log("получено {0} байт от клиента {1}", nBytes, client.Address); }

            // Отправляем полученные данные на обработку в логику клиента
            UInt32 uProcessed = 0, uNow = 0;
            do
            {
              // process receives the whole accumulated buffer with the offset of the first
              // unconsumed byte; the loop repeats until it returns 0, so several complete messages
              // in one read are all handled. For example, Data of 10 bytes with process returning
              // 4, then 4, then 0 leaves uProcessed at 8.
              uNow = client.Logic.process(client.Data, uProcessed, (UInt32)client.Data.Length - uProcessed);
              uProcessed += uNow;
              if (_bTrace && uNow != 0) { log("обработано {0} байт от клиента {1}", uNow, client.Address); }
            } while (uNow != 0);

            // Оставляем только необработанные данные
            if(uProcessed != 0) client.Data = client.Data.mid((int)uProcessed);

            // Ожидаем следующую порцию данных
            client.Stream.BeginRead(client.Buffer, 0, client.Buffer.Length, ar => _thread.signal(onRead, ar), client);
          }
          else client.disconnect();
        }
        catch (Exception exc) { log(exc); client.disconnect(); }
      }
    }
    //--------------------------------------------------------------------------
    // Данные, отправленные клиенту
    //--------------------------------------------------------------------------
    void onWrite(IAsyncResult ar_)
    {
      // The WriteWait passed as state to BeginWrite in doSend.
      var wait = ar_.AsyncState as WriteWait;

      try { wait.Client.Stream.EndWrite(ar_);
        if (_bTrace) { log("отправлено {0} байт клиенту {1}", wait.BytesSent, wait.Client.Address); }
      }
      catch (Exception exc) { log(exc); wait.BytesSent = 0; wait.Client.disconnect(); }

      // Set on success and failure alike, so the task returned by doSend finishes either way.
      wait.Event.Set();
    }
    #endregion

    #region Интерфейс подключенного клиента
    //========================================================================
    // Подключенный клиент
    //========================================================================
    class Client : IClient
    {
      // Ссылка на сервер
      public TCPServer<TClient> Server;

      // Объект взаимодействия с NET-сокетом клиента
      public TcpClient TcpClient;
      /// <summary>
      /// Taken from the remote endpoint at accept; send looks clients up by it, and it appears in
      /// log lines.
      /// </summary>
      public IPAddress Address { get; set; }

      // Данные от клиента
      public Byte[] Data;

      // Поток взаимодействия с клиентом
      public NetworkStream Stream;

      // Логический объект клиента
      public IClientLogic Logic;

      // Буфер для чтения из сетевого потока
      public Byte[] Buffer { get { return _arbtBuffer; } }
      /// <summary>
      /// Fixed 4096-byte chunk; longer messages arrive over several reads and are joined in Data.
      /// </summary>
      Byte[] _arbtBuffer = new Byte[4096];

      // Событие отключения клиента
      public event Action WhenDisconnected;

      // Методы работы с клиентом
      public Action<Client> doDisconnect;
      /// <summary>
      /// Both delegates are assigned in onTcpClientAccept.
      /// </summary>
      public Func<Client, Byte[], UInt32, UInt32, Task<UInt32>> doSend;
      public Task<UInt32> send(Byte[] arbtBuffer_, UInt32 uOffset_, UInt32 uBytes_) { return doSend(this, arbtBuffer_, uOffset_, uBytes_); }
      public async Task disconnect()
      {
        // WhenDisconnected fires only through this method, after doDisconnect has run; doStop
        // calls doDisconnect directly, so stopping the server does not raise it.
        await Server._thread.signal(doDisconnect, this);
        if (WhenDisconnected != null) WhenDisconnected();
      }
    }    
    //========================================================================
    // Интерфейс клиента
    //========================================================================
    public interface IClient
    {
      /// <summary>
      /// The view of a connection that the TClient logic receives through its Client property.
      /// </summary>
      IPAddress Address { get; }

      event Action WhenDisconnected;
      Task<UInt32> send(Byte[] arbtBuffer_, UInt32 uOffset_, UInt32 uBytes_);
      Task disconnect();
    }
    #endregion

    #region Отправка данных
    //========================================================================
    // Объект для ожидания отправки данных клиенту
    //========================================================================
    class WriteWait
    {
      /// <summary>
      /// Event is set by onWrite or by the doSend error path; BytesSent is the result the waiting
      /// task returns.
      /// </summary>
      public ManualResetEventSlim Event;
      public Client Client;
      public UInt32 BytesSent;
    }
    #endregion

    //==========================================================================
    // Методы оформления ошибок
    //==========================================================================
    void log(String sFormat_, params object[] arParams_)
    {
      // The prefix is joined to the format text before formatting, so braces in the prefix would
      // be read as placeholders.
      if (Log != null) Log.log(String.Format("{0}{1}", getLogPrefix(), sFormat_), arParams_);
    }
    void log(Exception exc_, String sMessage_ = "")
    {
      // The exception is passed as the single format argument, filling the trailing "{0}".
      if (Log != null && exc_ != null) Log.log(String.Format("{0}{1}: {2}", getLogPrefix(), sMessage_ ?? exc_.Message, "{0}"), exc_);
    }
    String getLogPrefix()
    {
      // Uses the live listener's endpoint when there is one, otherwise the configured Address and
      // Port.
      return String.Format("{0}TCP-сервер \"{1}\": ", _sLogPrefix ?? "",
        (_tcpListener?.LocalEndpoint as IPEndPoint) ?? new IPEndPoint(Address, Port));
    }
  }
}
