/*
 * Carries a success flag and a description as a reply message, encoded as a version number
 * followed by the two fields in order.
 */
using System.Linq;
using System.IO;
using rallavio.utils;

namespace rallavio.aip
{
  public class TCPSettingsResp : Message
  {
    public bool IsOk { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string sDescription { get; set; } = "";


    public override byte[] Data
    {
      get
      {
        using (MemoryStream mem = new MemoryStream())
        {
          stream.writePacked(mem, _ncVersion);
          stream.write(mem, IsOk);
          stream.write(mem, sDescription);
          return mem.ToArray();
        }
      }
      set
      {
        using (MemoryStream mem = new MemoryStream(value))
        {
          int version = (int)stream.readPacked(mem);
          // Payloads with a newer version are rejected; equal or older versions are read.
          if (version > _ncVersion)
            throw new VersionException(version, _ncVersion);

          IsOk = stream.readBoolean(mem);
          sDescription = stream.readString(mem);
        }
      }
    }


    private const int _ncVersion = 1;


    public TCPSettingsResp()
    : base()
    {
    }

    public TCPSettingsResp(MessageID id_)
    : base(id_)
    {
    }
  }
}
