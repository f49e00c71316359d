/*
 * Carries a device command as a Message and turns it into and out of a compact, versioned byte
 * payload through the Data property. The getter writes a version number, a flag byte that says
 * which optional fields follow, the device and command IDs, and then only the flagged fields. The
 * setter reads the same fields in the same order, so the two sides must keep that sequence. The
 * getter, the setter and the copy constructor all share the Parameters map, and nothing leaves it
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace rallavio.aip
{
  public class Command : Message
  {
    #region Public properties

    public long? HistoryId { get; set; }
    
    public DateTime? Time { get; set; }
    public int DeviceId { get; set; }
    public int CommandId { get; set; }
    public int? UserId { get; set; }
    public long? CaseID { get; set; }
   
    public Dictionary<int, int> Parameters
    {
      get { return _dicParameters; }
      // Assigning null, or the map already held, is ignored, so Data's getter can always call
      // Any() on Parameters.
      set
      {
        if (_dicParameters != value && value != null)
          _dicParameters = value;
      }
    }
    #endregion

    /// <summary>
    /// Each bit marks one optional field as present; for example, a command with a time and a user
    /// ID gets 8 | 2 = 10.
    /// </summary>
    [Flags]
    enum Flags: byte { History = 1, User = 2, Parameters = 4, Time = 8, Case = 16 }
    /// <summary>
    /// The setter rejects payloads with a higher version and reads those with an equal or lower
    /// one.
    /// </summary>
    const int _ncVersion = 1;
    #region Message members

    public override byte[] Data
    {
      get
      {
        using (MemoryStream strm = new MemoryStream())
        {
          stream.writePacked(strm, _ncVersion);

          Flags flags = (HistoryId.HasValue ? Flags.History : 0) |
                        (UserId.HasValue ? Flags.User : 0) |
                        (Parameters.Any() ? Flags.Parameters : 0) |
                        (Time.HasValue ? Flags.Time : 0) |
                        (CaseID.HasValue ? Flags.Case : 0);

          strm.WriteByte((byte)flags);
          stream.writePackedSigned(strm, DeviceId);

          stream.writePackedSigned(strm, CommandId);

          // Time is written right after the command ID and before the history ID, and the setter
          // reads the fields in exactly this order.
          if (flags.HasFlag(Flags.Time))         stream.write(strm, Time);
          // Optional history ID
          if (flags.HasFlag(Flags.History))      stream.writePacked(strm, (ulong)HistoryId.Value); 
          
          // Optional user ID
          if (flags.HasFlag(Flags.User))         stream.writePacked(strm, (ulong)UserId.Value);

          // Optional Parameters
          if (flags.HasFlag(Flags.Parameters))
          {
            // The entry count goes first so the reader knows how many key/value pairs follow; keys
            // and values are both written signed.
            stream.writePacked(strm, (ulong)Parameters.Count);
            foreach (var p in Parameters)
            {
              stream.writePackedSigned(strm, p.Key);
              stream.writePackedSigned(strm, p.Value);
            }
          }

          // Optional case ID
          if (flags.HasFlag(Flags.Case))         stream.writePacked(strm, (ulong)CaseID.Value);

          // MemoryStream.ToArray still returns the contents after Close.
          strm.Close();
          return strm.ToArray();
        }
      }

      set
      {
        using (MemoryStream strm = new MemoryStream(value))
        {
          int version = (int)stream.readPacked(strm);
          if (version > _ncVersion)
            throw new VersionException(version, _ncVersion);

          Flags flags = (Flags)(byte)strm.ReadByte();
          DeviceId = (int)stream.readPackedSigned(strm);
          CommandId = (int)stream.readPackedSigned(strm);
          Time = flags.HasFlag(Flags.Time) ? stream.readDateTime(strm) : (DateTime?)null;
          HistoryId = flags.HasFlag(Flags.History) ? (long)stream.readPacked(strm) : (long?)null;
          UserId = flags.HasFlag(Flags.User) ? (int)stream.readPacked(strm) : (int?)null;
          
          // A fresh map replaces the old one, so parameters from an earlier payload never carry
          // over; Add throws if the payload repeats a key.
          _dicParameters= new Dictionary<int, int>();
          if (flags.HasFlag(Flags.Parameters))
          {
            ulong ncPrms = stream.readPacked(strm);
            // The post-decrement runs the body exactly ncPrms times, and a count of zero reads no
            // pairs.
            while (ncPrms-- != 0)
            {
              int key = (int)stream.readPackedSigned(strm);
              int val = (int)stream.readPackedSigned(strm);
              _dicParameters.Add(key, val);
            }
          }

          CaseID = flags.HasFlag(Flags.Case) ? (long)stream.readPacked(strm) : (long?)null;
        }
      }
    }

    #endregion


    #region ctor

    public Command()
    : base()
    {
    }

    public Command(MessageID id_)
    : base(id_)
    {
    }

    /// <summary>
    /// Only the command fields are copied; the base part is built by the parameterless constructor
    /// rather than from cmd_. Parameters goes into a new map, so later edits to either command do
    /// not affect the other.
    /// </summary>
    public Command(Command cmd_)
    : base()
    {
      HistoryId = cmd_.HistoryId;
      Time = cmd_.Time;
      DeviceId = cmd_.DeviceId;
      CommandId = cmd_.CommandId;
      UserId = cmd_.UserId;
      CaseID = cmd_.CaseID;
      _dicParameters = new Dictionary<int, int>(cmd_.Parameters);
    }

    #endregion

    Dictionary<int, int> _dicParameters = new Dictionary<int, int>();
  }
}
