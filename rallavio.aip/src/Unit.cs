/*
 * Keeps what a router knows about one unit: its IPv4 addresses, the channels it is on and, for a
 * unit wrapping a local ILogicUnit, its links keyed by peer. Each SafeQueue is handed out twice.
 * This class writes Incoming and reads Outgoing, while the logic unit gets the opposite views, so
 * messages pass through shared queues. The queues are attached to the logic unit when its first
 * address arrives and detached when its last address leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using rallavio.aip.crypto;
using rallavio.atp;
using rallavio.utils;

namespace rallavio.aip
{
  internal class Unit
  {
    private readonly Router               _router;
    private readonly SafeQueue<Message>   _queIncoming = new SafeQueue<Message>();
    private readonly SafeQueue<Message>   _queOutgoing = new SafeQueue<Message>();
    private readonly SafeQueue<Failure>   _queFailure  = new SafeQueue<Failure>();
    /// <summary>
    /// Addresses are held as IPAddress.Address values, which exist only for IPv4; the set ignores
    /// duplicates.
    /// </summary>
    private readonly SortedSet<long>      _setAddr     = new SortedSet<long>();
    private readonly List<Channel>        _lstChannels = new List<Channel>();
    private readonly CryptoInfo           _cryptoInfo  = new CryptoInfo();

    /// <summary>
    /// Keyed by the unit at the other end of each link; created only for local units, so Links is
    /// null for remote ones.
    /// </summary>
    private Dictionary<UnitID, Link> _dicLinks;

    public event dAddressEvent WhenAddressAdded;
    public event dAddressEvent WhenAddressRemoved;
    public event dLinkEvent    WhenLinkAdded;
    public event dLinkEvent    WhenLinkRemoved;

    public Unit(Router router_, ILogicUnit unit_ = null)
    {
      _router    = router_;
      LogicUnit = unit_;

      if(IsLocal)
        _dicLinks = new Dictionary<UnitID, Link>();
    }

    public ILogicUnit LogicUnit { get; private set; }
    public bool IsLocal => LogicUnit != null;

    public IEnumerable<IPAddress> Addresses => _setAddr.Select(a => new IPAddress(a));
    public IEnumerable<Link>      Links     => _dicLinks?.Values;

    public IList<Channel>            Channels   => _lstChannels;

    public IWriteOnlyQueue<Message>  Incoming             => _queIncoming;
    public Int32                     IncomingCount        => _queIncoming.Count;
    public IReadOnlyQueue <Message>  Outgoing             => _queOutgoing;
    public Int32                     OutgoingCount        => _queOutgoing.Count;
    public IWriteOnlyQueue<Failure>  NotDelivered         => _queFailure;

    public void add(IPAddress addr_)
    {
      // Computed before the insert: true only for a local unit with no addresses yet, so the
      // queues are attached once, on the first address; re-adding a known address attaches nothing
      // but still raises WhenAddressAdded.
      var prevEmpty = !_setAddr.Any() && LogicUnit != null;
      _setAddr.Add(addr_.Address);

      if(prevEmpty)
      {
        LogicUnit.Incoming     = _queIncoming;
        LogicUnit.Outgoing     = _queOutgoing;
        LogicUnit.NotDelivered = _queFailure ;
      }

      WhenAddressAdded?.Invoke(this, addr_);
    }

    public void add(Channel channel_, Int32 nPort_)
    {
      if(!Channels.Contains(channel_))
        Channels.Add(channel_);

      // A remote unit is reached over the channel at each of its addresses with the given port; a
      // local unit adds no hosts.
      if(!IsLocal)
      {
        foreach(var addr in _setAddr.Select(a => new IPAddress(a)))
          channel_.addHost(new IPEndPoint(addr, nPort_));
      }
    }

    public void remove(Channel channel_)
    {
      Channels.Remove(channel_);

      if(!IsLocal)
        foreach(var addr in _setAddr.Select(a => new IPAddress(a)))
          channel_.removeHost(addr);
    }

    public void add(Link link_)
    {
      if(link_ == null)               throw new ArgumentNullException(nameof(link_));
      if(!IsLocal)                    throw new InvalidOperationException("Добавление связей возможно только для локальных модулей.");
      if(LogicUnit.ID != link_.Source && LogicUnit.ID != link_.Target) throw new InvalidOperationException("Добавление связи возможно только для модуля, участвующего в связи");

      // If this unit is the source, the key is the target, and the reverse; a second link to the
      // same peer replaces the first.
      _dicLinks[LogicUnit.ID == link_.Source ? link_.Target : link_.Source] = link_;
    }

    public void remove(IPAddress addr_, Action<Unit> onSendRemains_)
    {
      // Only removing the last remaining address of a local unit detaches it: the logic unit loses
      // its queues first, then onSendRemains_ runs while the queues still hold messages, and only
      // then are they emptied; failures are kept.
      if(_setAddr.Count == 1 && _setAddr.Contains(addr_.Address) && LogicUnit != null)
      {
        LogicUnit.Incoming     = null;
        LogicUnit.Outgoing     = null;
        LogicUnit.NotDelivered = null;

        onSendRemains_?.Invoke(this);

        _queOutgoing.Clear();
        _queIncoming.Clear();
      }

      _setAddr.Remove(addr_.Address);
      WhenAddressRemoved?.Invoke(this, addr_);
    }

    public void remove(Link link_)
    {
      if(link_ == null)               throw new ArgumentNullException(nameof(link_));
      if(!IsLocal)                    throw new InvalidOperationException("Удаление связей возможно только для локальных модулей.");
      if(LogicUnit.ID != link_.Source && LogicUnit.ID != link_.Target) throw new InvalidOperationException("Удаление связи возможно только для модуля, участвующего в связи");

      _dicLinks.Remove(LogicUnit.ID == link_.Source ? link_.Target : link_.Source);
    }

    public delegate void dAddressEvent(Unit unit_, IPAddress   addr_);
    public delegate void dLinkEvent   (Unit unit_, Link        link_);
  }
}
