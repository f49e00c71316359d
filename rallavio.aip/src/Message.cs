using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace rallavio.aip
{
  [DebuggerDisplay("{ID}")]
  public abstract class Message
  {
    #region Public properties

    public MessageID ID { get; private set; }

    /// <summary>
    /// Message transport trace. One GUID per record -- unit object.
    /// </summary>
    public List<UnitID> Trace { get; set; }

    /// <summary>
    /// Message target if it is set. It might differ from trace.
    /// For example, two Java modules are connected to one
    /// engine. The message of second Java module will be routed
    /// through the engine to the first Java module.
    /// Trace will contain in this case: engine,java1,java2.
    /// Target will be set to java2.
    /// </summary>
    public UnitID Target { get; set; }

    /// <summary>
    /// ID of the datagram, the current one is the response to.
    /// </summary>
    public MessageID ReplyToID { get; set; }
    

    /// <summary>
    /// Encoded text of the message. Message encoding into bytes is
    /// implemented in classes derived from this one.
    /// </summary>
    public string Text { get { return Data == null ? null : Encoding.UTF8.GetString(Data); } set { Data = value == null ? null : Encoding.UTF8.GetBytes(value); } }

    /// <summary>
    /// Additional system info that serializes this parent into bytes.
    /// Use it as wrapper-discriminator for concrete serialization and transport protocols.
    /// </summary>
    public object Tag { get; set; }
    #endregion

    /// <summary>
    /// All info from parent received with it in this parent.
    /// </summary>
    public abstract byte[] Data { get; set; }

    /// <summary>
    /// Create identical message with the same ID.
    /// </summary>
    /// <returns>
    /// The message clone.
    /// </returns>
    public Message clone() 
    {
      Message msgClone = Activator.CreateInstance(GetType(), ID) as Message;

      msgClone.ID = ID;
      msgClone.Data = this.Data;
      msgClone.Trace = this.Trace == null ? null : Trace.ToList();
      msgClone.Tag = this.Tag;
      msgClone.Target = this.Target;
      msgClone.ReplyToID = ReplyToID;
      return msgClone;
    }

    #region ctor

    public Message()
    {
      ID = Guid.NewGuid();
    }

    public Message(MessageID id_)
    {
      ID = id_.GUID;
    }

    #endregion
  }
}
