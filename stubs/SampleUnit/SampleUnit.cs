// Stand-in: a sample plug-in unit, assigned by the stand-in unit-manager server (stubs/UnitManServer).
// Logs its start and stop; on start sends one message to the unit its config names (<Config Peer="GUID"/>);
// answers every message that is not itself an answer; logs each announce.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using rallavio.aip;
using rallavio.alu;
using rallavio.unitman;
using rallavio.utils;

[assembly: AssemblyLogicUnitInformation(Class = InfoClass.Tool, Type = 100, Name = "SampleUnit", LogicUnitType = typeof(rallavio.sample.SampleUnit))]
[assembly: AssemblyVersion("1.0.0.0")]

namespace rallavio.sample
{
  public class SampleUnit : LogicUnit, IAnnouce
  {
    private IReadOnlyQueue<Message> _queIncoming;

    public SampleUnit(LogicUnitInformationAttribute attr_) : base(attr_) { }

    public override XElement Config { get; set; }
    public override IDictionary<string, object> Resources { get; set; }
    public override IWriteOnlyQueue<Message> Outgoing { get; set; }
    public override IReadOnlyQueue<Failure> NotDelivered { get; set; }
    public override IReadOnlyQueue<Message> Incoming
    {
      get { return _queIncoming; }
      set
      {
        if (_queIncoming != null) _queIncoming.WhenEnqueued -= onMessage;
        _queIncoming = value;
        if (_queIncoming != null) _queIncoming.WhenEnqueued += onMessage;
      }
    }

    public override Task start()
    {
      log("started {0}", ID);
      var peer = Config?.Attribute("Peer")?.Value;
      if (!string.IsNullOrEmpty(peer))
      {
        Outgoing?.Enqueue(new SimpleMessage(ID.GUID.ToString()) { Target = (UnitID)Guid.Parse(peer) });
        log("sent to {0}", peer);
      }
      return Task.FromResult(0);
    }

    public override Task stop()
    {
      return log("stopped {0}", ID);
    }

    private void onMessage(Message msg_)
    {
      Message msg;
      while ((msg = _queIncoming?.Dequeue()) != null)
      {
        var sFrom = (msg as SimpleMessage)?.Content as string;
        log("got {0} from {1}{2}", msg.GetType().Name, sFrom, msg.ReplyToID == null ? "" : " (answer)");
        Guid from;
        if (msg.ReplyToID == null && Guid.TryParse(sFrom, out from))
          Outgoing?.Enqueue(new SimpleMessage(ID.GUID.ToString()) { Target = (UnitID)from, ReplyToID = msg.ID });
      }
    }

    public void AnnounceReceived(Announce msg_)
    {
      log("announce {0} from {1}", msg_.Message.GetType().Name, msg_.HostIP);
    }
  }
}
