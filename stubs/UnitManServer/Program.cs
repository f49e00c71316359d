// Stand-in for the unit-manager server (a server that commands other hosts); not the real one.
// A console program on the project's own Router with a LogicUnit {Unitman, 4}. From its folder (first
// argument, else the exe's folder) it reads server.xml (its own and the client host's address),
// units.xml (the units it assigns to the client host, a List<UnitInfo>), resources.xml (the resources
// it requests, a List<Resource>) and files/ (the unit files it sends). It prints every message it gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using rallavio.aip;
using rallavio.alu;
using rallavio.unitman;
using rallavio.unitman.message;
using rallavio.utils;

namespace rallavio.unitman.server
{
  [LogicUnitInformation(Class = InfoClass.Unitman, Type = 4, Name = "UnitManServer")]
  class ServerUnit : LogicUnit
  {
    public static readonly UnitID ClientID = new UnitID { Class = InfoClass.Unitman, Type = 1 };

    private IReadOnlyQueue<Message> _queIncoming;
    private readonly string _sFolder;

    public ServerUnit(string sFolder_) { _sFolder = sFolder_; }

    public override XElement Config { get; set; }
    public override IDictionary<string, object> Resources { get; set; }
    public override IWriteOnlyQueue<Message> Outgoing { get; set; }
    public override IReadOnlyQueue<Failure> NotDelivered { get; set; }
    public override IReadOnlyQueue<Message> Incoming
    {
      get { return _queIncoming; }
      set { _queIncoming = value; if (value != null) value.WhenEnqueued += m => onMessage(); }
    }
    public override Task start() { return Task.FromResult(0); }
    public override Task stop() { return Task.FromResult(0); }

    static void print(string sFormat_, params object[] arArgs_)
    {
      Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + string.Format(sFormat_, arArgs_));
    }

    List<UnitInfo> readUnits()
    {
      List<UnitInfo> units;
      using (var stream = File.OpenRead(Path.Combine(_sFolder, "units.xml")))
        units = (List<UnitInfo>)new XmlSerializer(typeof(List<UnitInfo>)).Deserialize(stream);
      // the config travels to the client as text; a file without a version has its own
      units.ForEach(u => u.ConfigStr = u.Config?.ToString());
      foreach (var file in units.SelectMany(u => u.Files).Where(f => f.FileVersion == null))
        file.FileVersion = AssemblyName.GetAssemblyName(Path.Combine(_sFolder, "files", file.Name)).Version;
      return units;
    }

    void sendClient(object content_)
    {
      Outgoing?.Enqueue(new SimpleMessage(content_) { Target = ClientID });
    }

    /// <summary>
    /// The units; for a dynamic unit a ResultResponse with its UnitID follows.
    /// </summary>
    public void SendUnits()
    {
      var units = readUnits();
      sendClient(new ToClientMessage(UnitmanMessages.Units, units));
      foreach (var unit in units.Where(u => u.IsDynamic))
        sendClient(new ResultResponse { Id = (UnitID)unit.GUID });
    }

    void onMessage()
    {
      Message msg;
      while ((msg = _queIncoming.Dequeue()) != null)
      {
        try
        {
          if (msg is Ping)
          {
            Outgoing?.Enqueue(new Ping { Target = ClientID, ReplyToID = msg.ID });
            continue;
          }
          var content = (msg as SimpleMessage)?.Content;
          var toServer = content as ToServerMessage;
          if (content is ResultResponse)
          {
            var resp = (ResultResponse)content;
            print("ResultResponse Id={0} Success={1} {2}", resp.Id, resp.Success, resp.Message);
            continue;
          }
          if (toServer == null)
          {
            print("{0}", msg.GetType().Name);
            continue;
          }
          print("{0} from {1}", toServer.MsgType, toServer.Host);
          switch (toServer.MsgType)
          {
            case UnitmanMessages.Connect:
              print("  fingerprint {0}", toServer.Host?.Fingerprint);
              using (var stream = File.OpenRead(Path.Combine(_sFolder, "resources.xml")))
                sendClient(new ToClientMessage(UnitmanMessages.Resources, new XmlSerializer(typeof(List<Resource>)).Deserialize(stream)));
              SendUnits();
              break;
            case UnitmanMessages.GetUnitsForHost:
              SendUnits();
              break;
            case UnitmanMessages.NeedFiles:
              var ids = (List<int>)toServer.Content;
              print("  files {0}", string.Join(", ", ids));
              var units = readUnits().Where(u => u.Files.Any(f => ids.Contains(f.Id))).ToList();
              foreach (var unit in units)
              {
                unit.Files.RemoveAll(f => !ids.Contains(f.Id));
                foreach (var file in unit.Files)
                  file.Data = File.ReadAllBytes(Path.Combine(_sFolder, "files", file.Name));
              }
              sendClient(new ToClientMessage(UnitmanMessages.Files, units));
              break;
            case UnitmanMessages.UnitsState:
              foreach (var unit in (IEnumerable<UnitInfo>)toServer.Content)
                print("  unit {0} {1}: {2}", unit.Name, unit.GUID, unit.State);
              break;
            case UnitmanMessages.sendResources:
              foreach (var res in (IEnumerable<Resource>)toServer.Content)
                foreach (var par in res.Parameters)
                  print("  {0}[{1}] {2} = {3}", res.Name, res.Instance, par.Name, par.Value is Array ? string.Join(", ", ((Array)par.Value).Cast<object>()) : par.Value);
              break;
          }
        }
        catch (Exception exc)
        {
          print("error: {0}", exc);
        }
      }
    }
  }

  static class Program
  {
    static void Main(string[] arsArgs_)
    {
      var folder = Path.GetFullPath(arsArgs_.Length > 0 ? arsArgs_[0] : AppDomain.CurrentDomain.BaseDirectory);
      var settings = XElement.Load(Path.Combine(folder, "server.xml"));
      var address = IPAddress.Parse(settings.Attribute("Address").Value);
      var clientAddress = IPAddress.Parse(settings.Attribute("ClientAddress").Value);
      var clientPort = int.Parse(settings.Attribute("ClientPort").Value);

      var router = new Router(int.Parse(settings.Attribute("Port").Value), false) { Log = new cDFLog("UnitManServerRouter") };
      var unit = new ServerUnit(folder);
      router.add(unit, address);
      router.add(new Link(unit.ID, ServerUnit.ClientID), clientAddress, clientPort);

      // Announce: a message for the unit named by AnnounceTarget, sent to the client's address
      var announceTarget = settings.Attribute("AnnounceTarget")?.Value;
      if (!string.IsNullOrEmpty(announceTarget))
      {
        router.AnnounceEndPoint = new IPEndPoint(clientAddress, clientPort);
        router.Announce = new Announce { Message = new Ping { Target = (UnitID)Guid.Parse(announceTarget) } };
      }

      Console.WriteLine("unit-manager stand-in server on {0}:{1}, client host {2}:{3}", address, settings.Attribute("Port").Value, clientAddress, clientPort);

      // Units are sent again whenever units.xml changes
      var unitsPath = Path.Combine(folder, "units.xml");
      var lastWrite = File.GetLastWriteTimeUtc(unitsPath);
      while (true)
      {
        Thread.Sleep(1000);
        var write = File.GetLastWriteTimeUtc(unitsPath);
        if (write != lastWrite)
        {
          lastWrite = write;
          Console.WriteLine("units.xml changed: sending the units");
          try { unit.SendUnits(); }
          catch (Exception exc) { Console.WriteLine(exc); }
        }
      }
    }
  }
}
