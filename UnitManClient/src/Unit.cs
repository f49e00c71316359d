/*
 * Keeps this host connected to the unit manager server through Program.Router and turns the
 * server's replies into events. Connect registers the unit and a link to ServerID, then starts a
 * one-second timer that runs checkServer. checkServer keeps sending Connect until a message
 * arrives, then sends Ping whenever the line is quiet. After long silence it switches once to
 * orphan mode, saves the config and raises WhenServerNotFound. onIncoming drains the incoming
 * queue, refreshes the shared liveness fields _dtLastAnswer, _bConnected and _bLost, and
 * dispatches the content of each message to the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using rallavio.alu;
using rallavio.aip;
using rallavio.unitman.message;
using rallavio.utils;

namespace rallavio.unitman.client
{
  /// <summary>
  /// Модуль клиента менеджера модулей: обмен с сервером {Unitman, 4}.
  /// </summary>
  [LogicUnitInformation(Class = InfoClass.Unitman, Type = 1, Name = "UnitManClient")]
  internal class Unit : LogicUnit
  {
    // Адрес сервера менеджера модулей
    public static readonly UnitID ServerID = new UnitID { Class = InfoClass.Unitman, Type = 4 };

    private IReadOnlyQueue<Message> _queIncoming;
    private Timer _timer;
    /// <summary>
    /// UTC time of the last incoming message of any kind. Connect resets it, so silence is measured
    /// from the moment of connecting.
    /// </summary>
    private DateTime _dtLastAnswer;
    private bool _bConnected;
    /// <summary>
    /// Set when the server is declared lost, so the orphan switch happens once per outage. Any
    /// incoming message clears it.
    /// </summary>
    private bool _bLost;

    public event Action<IEnumerable<UnitInfo>> WhenUnitsAssigned;
    public event Action<IEnumerable<UnitInfo>> WhenUnitFilesReceived;
    public event Action WhenServerNotFound;
    public event Action<ResultResponse> WhenDynamicUnitResponse;
    public event Action<IEnumerable<Resource>> WhenResourcesRequested;

    // Отпечаток хоста
    public string Apid { get; set; }

    // Этот хост для сервера
    private HostID Host => new HostID { Fingerprint = Apid, Port = Program.Config.AIPport };

    public override XElement Config { get; set; }
    public override IDictionary<string, object> Resources { get; set; }

    public override IReadOnlyQueue<Message> Incoming
    {
      get { return _queIncoming; }
      // The handler is removed from the old queue before the new queue is stored, so onIncoming
      // stays hooked to one queue only. Setting the same queue again still leaves one
      // subscription.
      set
      {
        if (_queIncoming != null) _queIncoming.WhenEnqueued -= onIncoming;
        _queIncoming = value;
        if (_queIncoming != null) _queIncoming.WhenEnqueued += onIncoming;
      }
    }
    public override IWriteOnlyQueue<Message> Outgoing { get; set; }
    public override IReadOnlyQueue<Failure> NotDelivered { get; set; }

    // Модуль работает с момента Connect; назначенный сервером, он уже запущен.
    public override Task start() { return Task.FromResult(0); }
    public override Task stop() { return Task.FromResult(0); }

    /// <summary>
    /// Регистрирует модуль и сервер в маршрутизаторе и подключается к серверу. Пока сервер не ответил,
    /// Connect повторяется каждую секунду, после ответа сервер опрашивается Ping.
    /// </summary>
    public void Connect()
    {
      // The unit is registered on all local addresses first, because Router.add for a link
      // attaches the server only to local units that are already known.
      Program.Router.add(this, IPAddress.Any);
      Program.Router.add(new Link(ID, ServerID), IPAddress.Parse(Program.Config.ServerAddress), Program.Config.ServerPort);

      _dtLastAnswer = DateTime.UtcNow;
      _timer?.Dispose();
      // A due time of 0 sends the first Connect at once, then one every 1000 ms. Disposing the
      // previous timer keeps a repeated Connect from running two timers.
      _timer = new Timer(_ => checkServer(), null, 0, 1000);
    }

    private void checkServer()
    {
      var silence = DateTime.UtcNow - _dtLastAnswer;
      // Example: with a PingDelay of 6000, six seconds without any message marks the server lost.
      // The _bLost check keeps this from repeating every tick.
      if (silence > TimeSpan.FromMilliseconds(Program.PingDelay) && !_bLost)
      {
        // Сервер потерян: однократно переходим в режим "сирота"
        _bLost = true;
        _bConnected = false;
        Program.Config.IsOrphan = true;
        Program.Config.Save();
        WhenServerNotFound?.Invoke();
      }

      // While not connected, including after a loss, Connect is resent every tick. Once connected,
      // a Ping goes out only after half of PingDelay passes in silence (3 s of 6 s), which leaves
      // time for an answer before the loss check fires.
      if (!_bConnected)
        SendServer(UnitmanMessages.Connect, Host);
      else if (silence > TimeSpan.FromMilliseconds(Program.PingDelay / 2))
        Send(new Ping { Target = ServerID });
    }

    public void SendServer(UnitmanMessages type_, object content_)
    {
      // Wraps the type, the content and this host's identity in a ToServerMessage addressed to
      // ServerID.
      Send(new SimpleMessage(new ToServerMessage(type_, content_, Host)) { Target = ServerID });
    }

    public void Send(Message msg_)
    {
      // If no Outgoing queue is set, the message is dropped without error.
      Outgoing?.Enqueue(msg_);
    }

    /// <summary>
    /// Добавляет (или удаляет) в маршрутизаторе связи модуля unit_.
    /// </summary>
    public void SetUnitLinks(Guid unit_, IEnumerable<AddressLink> links_, bool bRemove_)
    {
      // Only links whose source or target is unit_ are touched. ToList materializes the filtered
      // set before the router is changed.
      foreach (var link in links_.Where(l => l.Source.GUID == unit_ || l.Target.GUID == unit_).ToList())
      {
        if (bRemove_)
          Program.Router.remove(link.aipLink);
        else
          Program.Router.add(link.aipLink, link.Address);
      }
    }

    /// <summary>
    /// Runs on each enqueue but drains the whole queue, so messages that arrive together are
    /// handled in one call. A later call that finds the queue empty simply returns.
    /// </summary>
    private void onIncoming(Message msg_)
    {
      Message msg;
      while ((msg = _queIncoming?.Dequeue()) != null)
      {
        try
        {
          // Any message, even one that is ignored below, counts as an answer from the server and
          // ends orphan detection.
          _dtLastAnswer = DateTime.UtcNow;
          _bConnected = true;
          _bLost = false;

          var content = (msg as SimpleMessage)?.Content;
          var toClient = content as ToClientMessage;
          // ResultResponse is checked first. Other content types and unlisted MsgType values are
          // ignored.
          if (content is ResultResponse)
            WhenDynamicUnitResponse?.Invoke((ResultResponse)content);
          else if (toClient != null)
            switch (toClient.MsgType)
            {
              case UnitmanMessages.Units:
                // If Content is of another type, the cast throws. The catch reports the error, and
                // the loop goes on with the next message.
                WhenUnitsAssigned?.Invoke((IEnumerable<UnitInfo>)toClient.Content);
                break;
              case UnitmanMessages.Files:
                WhenUnitFilesReceived?.Invoke((IEnumerable<UnitInfo>)toClient.Content);
                break;
              case UnitmanMessages.Resources:
                WhenResourcesRequested?.Invoke((IEnumerable<Resource>)toClient.Content);
                break;
            }
        }
        catch (Exception exc)
        {
          Program.CatchException(exc);
        }
      }
    }
  }
}
