/*
 * Carries an expiry time as a reply message whose payload is just the encoded date.
 */
using System;
using System.Linq;
using System.IO;

namespace rallavio.aip
{
  public class WorkstationRegisterResp : Message
  {
    public DateTime Expires { get; set; }

    public override byte[] Data
    {
      get
      {
        using (MemoryStream mem = new MemoryStream())
        {
          // Unlike the other messages here, no version number is written, so the setter reads the
          // date straight from the start of the payload.
          stream.write(mem, Expires);
          return mem.ToArray();
        }
      }
      set
      {
        using (MemoryStream mem = new MemoryStream(value))
        {
          Expires = stream.readDateTime(mem);
        }
      }
    }


    public WorkstationRegisterResp()
    : base()
    {
    }

    public WorkstationRegisterResp(MessageID id_)
    : base(id_)
    {
    }
  }
}
