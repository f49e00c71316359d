/*
 * Converts any Message to bytes and back. toBytes writes the message's type name, a flag word, its
 * ID, the optional trace, target and reply ID, and the length-prefixed payload from Data.
 * toMessage reads these in the same order to rebuild an instance of the named type. That type must
 * resolve to a Message subclass with a constructor taking a MessageID, which toMessage uses to set
 * the ID before filling in the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using rallavio.utils;

namespace rallavio.aip
{
  public static class MessageEx
  {
    public static byte[] toBytes(this Message msg_)
    {
      using (MemoryStream str = new MemoryStream())
      using (BinaryWriter bwr = new BinaryWriter(str))
      {
        bwr.Write(msg_.GetType().AssemblyQualifiedName);

        // Bit 1 marks a trace, 2 a target and 4 a reply ID; for example, a reply that carries a
        // trace but no target gives 1 | 4 = 5.
        ulong flags = (msg_.Trace == null ? 0u : _cnFlagTrace) |
                      (msg_.Target == null ? 0u : _cnFlagTarget) |
                      (msg_.ReplyToID == null ? 0u : _cnFlagReply);
        stream.writePacked(str, flags);

        // Data format:
        // AssemblyQualifiedName      // message type name.
        // flags                      // uint64
        // ID.GUID                    // Message id.
        // Trace.Count                // Message trace length. Optional.
        // Trace[]                    // Trace. Optional.
        // Target.GUID                // Destination node id. Optional.
        // ReplyToID.GUID             // Id of the datagram, the request of which this message is response to. Optional.
        // Message data size          // uint64.
        // Data[]                     // Data. Custom serialization.


        bwr.Write(msg_.ID.GUID.ToByteArray());

        if (msg_.Trace != null)
        {
          stream.writePacked(str, (UInt64)msg_.Trace.Count);
          foreach (byte[] buf in msg_.Trace.Select(i => i.GUID.ToByteArray()))
            bwr.Write(buf);
        }

        if (msg_.Target != null) 
          bwr.Write(msg_.Target.GUID.ToByteArray());

        if (msg_.ReplyToID != null) 
          bwr.Write(msg_.ReplyToID.GUID.ToByteArray());

        byte[] data = msg_.Data;
        // A null payload is written as length 0, which toMessage treats like an empty payload by
        // leaving Data unset.
        stream.writePacked(str, (UInt64)(data == null ? 0 : data.Length));
        if (data != null) bwr.Write(data);

        return str.ToArray();
      }
    }

    public static Message toMessage(this byte[] buf_)
    {
      Message msgRes = null;

      using (MemoryStream str = new MemoryStream(buf_))
      using (BinaryReader brd = new BinaryReader(str))
      {
        string sType = brd.ReadString();
        UInt64 flags = stream.readPacked(str);

        // The ID is read before the type check because toBytes writes it right after the flags,
        // and it is needed to construct the instance.
        MessageID id = new MessageID { GUID = new Guid(brd.ReadBytes(16)) };

        // Only a Message type is built from the received name.
        var type = Type.GetType(sType);
        if (type == null || !typeof(Message).IsAssignableFrom(type))
          throw new InvalidDataException("Not a message type: " + sType);
        msgRes = type.Assembly.CreateInstance(type.FullName, false, BindingFlags.Default, null, new object[] { id },null,null) as Message;

        if ((flags & _cnFlagTrace) != 0)
        {
          ulong uiTrace = stream.readPacked(str);
          // The list is created whenever the flag is set, even for a count of zero, so an empty
          // trace comes back empty rather than null.
          msgRes.Trace = new List<UnitID>();
          if (uiTrace != 0)
          {
            for (ulong i = 0; i < uiTrace; ++i)
            {
              msgRes.Trace.Add(new UnitID { GUID = new Guid(brd.ReadBytes(16)) });
            }
          }
        }

        if ((flags & _cnFlagTarget) != 0)
        {
          msgRes.Target = new UnitID { GUID = new Guid(brd.ReadBytes(16)) };
        }

        if ((flags & _cnFlagReply) != 0)
        {
          msgRes.ReplyToID = new MessageID { GUID = new Guid(brd.ReadBytes(16)) };
        }

        UInt64 uiDataSize = stream.readPacked(str);
        // The size is narrowed to int for ReadBytes.
        if (uiDataSize != 0) msgRes.Data = brd.ReadBytes((int)uiDataSize);
      }

      return msgRes;
    }

    const UInt64 _cnFlagTrace = 1, _cnFlagTarget = 2, _cnFlagReply = 4;
  }
}
