using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using rallavio.atp;
using rallavio.utils;

namespace rallavio.aip
{
  /// <summary>
  /// Routes messages between local logic units, and over ATP to the remote units known from links.
  /// One ATP channel per local endpoint (unit address + router port); announces go by UDP on the
  /// same endpoints.
  /// </summary>
  public class Router
  {
    private const int _cnAnnouncePeriodMs = 10000;

    private readonly object                          _sync        = new object();
    private readonly int                             _nPort;
    private readonly Dictionary<ILogicUnit, Unit>    _dicLocal    = new Dictionary<ILogicUnit, Unit>();
    private readonly Dictionary<UnitID, Unit>        _dicRemote   = new Dictionary<UnitID, Unit>();
    private readonly Dictionary<IPEndPoint, Channel> _dicChannels = new Dictionary<IPEndPoint, Channel>();
    private readonly Dictionary<IPEndPoint, UdpClient> _dicUdp    = new Dictionary<IPEndPoint, UdpClient>();
    private Announce _announce;
    private Timer    _timerAnnounce;

    public ILogger Log   { get; set; }
    public ILogger Trace { get; set; }

    /// <summary>
    /// Куда рассылается анонс: по умолчанию широковещательный адрес на порту маршрутизатора.
    /// </summary>
    public IPEndPoint AnnounceEndPoint { get; set; }

    public event Action<Announce> WhenAnnounceReceived;

    /// <summary>
    /// bEncrypt_ = false: messages go over ATP as MessageType.Plain.
    /// </summary>
    public Router(int nPort_, bool bEncrypt_)
    {
      _nPort = nPort_;
      AnnounceEndPoint = new IPEndPoint(IPAddress.Broadcast, nPort_);
    }

    public IEnumerable<ILogicUnit> Units { get { lock (_sync) return _dicLocal.Keys.ToList(); } }

    /// <summary>
    /// Анонс рассылается сразу при установке и далее периодически; null прекращает рассылку.
    /// </summary>
    public Announce Announce
    {
      get { return _announce; }
      set
      {
        _announce = value;
        _timerAnnounce?.Dispose();
        _timerAnnounce = value == null ? null : new Timer(_ => sendAnnounce(value), null, 0, _cnAnnouncePeriodMs);
      }
    }

    /// <summary>
    /// Локальный модуль на адресе addr_: канал на (addr_, порт) создаётся и запускается при первом модуле.
    /// </summary>
    public void add(ILogicUnit unit_, IPAddress addr_)
    {
      lock (_sync)
      {
        Unit unit;
        if (!_dicLocal.TryGetValue(unit_, out unit))
        {
          _dicLocal[unit_] = unit = new Unit(this, unit_);
          unit.Outgoing.WhenEnqueued += m => route(unit);
        }
        unit.add(addr_);
        unit.add(getChannel(new IPEndPoint(addr_, _nPort)), _nPort);
      }
    }

    public void remove(ILogicUnit unit_)
    {
      lock (_sync)
      {
        Unit unit;
        if (!_dicLocal.TryGetValue(unit_, out unit))
          return;
        foreach (var addr in unit.Addresses.ToList())
          unit.remove(addr, route);
        _dicLocal.Remove(unit_);
      }
    }

    /// <summary>
    /// Связь локального модуля с удалённым, который доступен по адресу addr_ (порт - свой, если не задан).
    /// Оба конца локальные: связь только запоминается.
    /// </summary>
    public void add(Link link_, IPAddress addr_, int nPort_ = 0)
    {
      lock (_sync)
      {
        var locals = _dicLocal.Values.Where(u => u.LogicUnit.ID == link_.Source || u.LogicUnit.ID == link_.Target).ToList();
        locals.ForEach(u => u.add(link_));
        if (locals.Count != 1 || addr_ == null)
          return;

        var idRemote = locals[0].LogicUnit.ID == link_.Source ? link_.Target : link_.Source;
        Unit remote;
        if (!_dicRemote.TryGetValue(idRemote, out remote))
        {
          _dicRemote[idRemote] = remote = new Unit(this);
          remote.add(addr_);
        }
        foreach (var channel in locals[0].Channels)
          remote.add(channel, nPort_ == 0 ? _nPort : nPort_);
      }
    }

    public void remove(Link link_)
    {
      lock (_sync)
      {
        foreach (var local in _dicLocal.Values.Where(u => u.LogicUnit.ID == link_.Source || u.LogicUnit.ID == link_.Target))
          local.remove(link_);

        foreach (var id in new[] { link_.Source, link_.Target })
        {
          Unit remote;
          // Удалённый модуль забывается, когда на него не осталось ни одной связи.
          if (_dicRemote.TryGetValue(id, out remote) && !_dicLocal.Values.Any(u => u.Links.Any(l => l.Source == id || l.Target == id)))
          {
            foreach (var channel in remote.Channels.ToList())
              remote.remove(channel);
            _dicRemote.Remove(id);
          }
        }
      }
    }

    private Channel getChannel(IPEndPoint addr_)
    {
      Channel channel;
      if (!_dicChannels.TryGetValue(addr_, out channel))
      {
        _dicChannels[addr_] = channel = new Channel(addr_) { Log = Log, Trace = Trace };
        channel.Received.WhenEnqueued += m => receive(channel);
        channel.start();
        listenAnnounce(addr_);
      }
      return channel;
    }

    /// <summary>
    /// Разбор исходящей очереди локального модуля.
    /// </summary>
    private void route(Unit unit_)
    {
      lock (_sync)
      {
        Message msg;
        while ((msg = unit_.Outgoing.Dequeue()) != null)
        {
          if (!deliver(msg, unit_))
            unit_.NotDelivered.Enqueue(new Failure(msg, FailureReason.NoRoute));
        }
      }
    }

    private void receive(Channel channel_)
    {
      NetworkMessage netMsg;
      while ((netMsg = channel_.Received.Dequeue()) != null)
      {
        try
        {
          if (netMsg.MessageType != MessageType.Plain)
            continue;
          var msg = netMsg.Data.toMessage();
          Trace?.log("[AIP] получено {0} от {1} для {2}", msg.GetType().Name, netMsg.Address, msg.Target);
          lock (_sync)
            deliver(msg, null);
        }
        catch (Exception exc)
        {
          Log?.log(exc, "[AIP] ");
        }
      }
    }

    /// <summary>
    /// Every local unit (but the sender) and every remote unit whose ID matches the target gets the
    /// message; returns false when there was none.
    /// </summary>
    private bool deliver(Message msg_, Unit sender_)
    {
      bool bDelivered = false;
      if (msg_.Target == null)
        return false;

      foreach (var local in _dicLocal.Values.Where(u => u != sender_ && u.Addresses.Any() && msg_.Target.doesMatch(u.LogicUnit.ID)))
      {
        local.Incoming.Enqueue(msg_);
        bDelivered = true;
      }

      if (sender_ == null)
        return bDelivered;

      byte[] arbt = null;
      foreach (var remote in _dicRemote.Where(r => msg_.Target.doesMatch(r.Key)).Select(r => r.Value))
      {
        arbt = arbt ?? msg_.toBytes();
        foreach (var channel in remote.Channels)
          foreach (var addr in remote.Addresses)
            bDelivered |= channel.send(new NetworkMessage(MessageType.Plain) { Address = addr, Data = arbt }).Result;
      }
      return bDelivered;
    }

    private void listenAnnounce(IPEndPoint addr_)
    {
      try
      {
        var udp = new UdpClient(addr_) { EnableBroadcast = true };
        _dicUdp[addr_] = udp;
        Task.Run(async () =>
        {
          while (true)
          {
            var res = await udp.ReceiveAsync();
            try
            {
              WhenAnnounceReceived?.Invoke(new Announce { Message = res.Buffer.toMessage(), HostIP = res.RemoteEndPoint.Address });
            }
            catch (Exception exc)
            {
              Log?.log(exc, "[AIP] announce: ");
            }
          }
        });
      }
      catch (Exception exc)
      {
        Log?.log(exc, "[AIP] announce: ");
      }
    }

    private void sendAnnounce(Announce announce_)
    {
      try
      {
        var arbt = announce_.Message.toBytes();
        UdpClient udp;
        lock (_sync)
          udp = _dicUdp.Values.FirstOrDefault();
        if (udp == null)
          using (var u = new UdpClient { EnableBroadcast = true })
            u.Send(arbt, arbt.Length, AnnounceEndPoint);
        else
          udp.Send(arbt, arbt.Length, AnnounceEndPoint);
      }
      catch (Exception exc)
      {
        Log?.log(exc, "[AIP] announce: ");
      }
    }
  }
}
