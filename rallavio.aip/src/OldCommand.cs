/*
 * Carries a command with a type, a device ID, optional partition and zone numbers and a set of
 * typed parameters, and turns it into and out of a versioned byte payload through Data. The getter
 * writes the version, the command type, a flag word and the device ID, then the flagged fields.
 * The setter reads them back in that order. Each parameter writes and reads its own body, and on
 * reading Parameter.createInstance chooses the instance from the stored parameter type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace rallavio.aip
{
  public class OldCommand : Message
  {
    #region Public properties

    public CommandType Type { get; set; }
    public int DeviceID { get; set; }
    public int? ZoneNo { get; set; }
    public int? PartitionNo { get; set; }
    public IDictionary<ParameterType, Parameter> Parameters
    {
      // The map is created on first use, so callers never see null.
      get { return _dicParameters ?? (_dicParameters = new Dictionary<ParameterType, Parameter>()); }
    }
    #endregion

    #region Message members

    public override byte[] Data
    {
      get
      {
        using (MemoryStream strm = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(strm))
        {
          stream.writePacked(strm, _ncVersion);
                      
          stream.writePacked(strm, (UInt64)Type);

          // Bit 1 marks a partition, 2 a zone and 4 parameters; for example, a command with a
          // partition and parameters gets 1 | 4 = 5.
          UInt64 flags = (PartitionNo.HasValue ? 1u : 0u) | (ZoneNo.HasValue ? 2u : 0u) | (Parameters.Any() ? 4u : 0u);
          stream.writePacked(strm, flags);
          stream.writePacked(strm, (UInt64)DeviceID);

          if (PartitionNo.HasValue) stream.writePacked(strm, (UInt64)PartitionNo.Value);
          if (ZoneNo.HasValue) stream.writePacked(strm, (UInt64)ZoneNo.Value);
          
          if (Parameters.Any())
          {
            stream.writePacked(strm, (UInt64)Parameters.Count);
            foreach (Parameter p in Parameters.Values)
            {
              stream.writePacked(strm, (UInt64)p.Type);
              // The writer sits on strm, so each parameter's body lands right after its type code.
              p.write(writer);
            }
          }

          return strm.ToArray();
        }
      }

      set
      {
        using (MemoryStream strm = new MemoryStream(value))
        using (BinaryReader reader = new BinaryReader(strm))
        {
          int version = (int)stream.readPacked(strm);
          if (version > _ncVersion)
            throw new VersionException(version, _ncVersion);
                      
          Type = (CommandType)stream.readPacked(strm);
          UInt64 flags = stream.readPacked(strm);
          DeviceID = (int)stream.readPacked(strm);
          
          if ((flags & 1) != 0) PartitionNo = (int)stream.readPacked(strm);
          if ((flags & 2) != 0) ZoneNo = (int)stream.readPacked(strm);

          if ((flags & 4) != 0)
          {
            int ncPrms = (int)stream.readPacked(strm);
            
            for (int i = 0; i < ncPrms; ++i)
            {
              ParameterType type = (ParameterType)stream.readPacked(strm);
              // An entry is stored only when an instance is created for its type, and when a type
              // repeats the indexer keeps the last entry.
              Parameter prmNew = Parameter.createInstance(type);
              if (prmNew != null)
              {
                prmNew.read(reader);
                Parameters[type] = prmNew;
              }
            }
          }
        }
      }
    }

    #endregion


    #region ctor

    public OldCommand(MessageID id_)
    : base(id_)
    {
    }

    #endregion


    Dictionary<ParameterType, Parameter> _dicParameters;
    const int _ncVersion = 1;
  }
}
