/*
 * Carries an address, a port and two flags as a message with a versioned byte payload; the port is
 * written and read only when IsLocalClient is true.
 */
using System;
using System.Linq;
using System.IO;
using rallavio.utils;

namespace rallavio.aip
{
  public class TCPSettings : Message
  {
    public string Addr { get; set; }
    public UInt32 Port { get; set; }


    public override byte[] Data
    {
      get
      {
        using (MemoryStream mem = new MemoryStream())
        {
          stream.writePacked(mem, _ncVersion);
          stream.write(mem, Addr);
          stream.write(mem, IsLocalClient);
          // Whether a port is present depends on IsLocalClient, so the flag is written first, and
          // the setter reads it before deciding whether to read a port.
          if (IsLocalClient) stream.writePacked(mem, Port);
          stream.write(mem, IsAdded);
          return mem.ToArray();
        }
      }
      set
      {
        using (MemoryStream mem = new MemoryStream(value))
        {
          int version = (int)stream.readPacked(mem);
          if (version > _ncVersion)
            throw new VersionException(version, _ncVersion);

          Addr = stream.readString(mem);
          IsLocalClient = stream.readBoolean(mem);
          // When the flag is false, Port keeps its earlier value.
          if (IsLocalClient) Port = (UInt32)stream.readPacked(mem);
          IsAdded = stream.readBoolean(mem);
        }
      }
    }

    public bool IsAdded { get; set; } = true;
    public bool IsLocalClient { get; set; } = false;


    private const int _ncVersion = 1;


    public TCPSettings()
    : base()
    {
    }

    public TCPSettings(MessageID id_)
    : base(id_)
    {
    }
  }
}
