/*
 * Wraps a Guid as a message ID whose first byte doubles as an InfoClass code. Class reads and
 * writes that byte and caches the decoded value, and changing GUID clears the cache. Equality and
 * hashing use the whole Guid.
 */
using System;
using System.Runtime.Serialization;

namespace rallavio.aip
{
  [Serializable]
  public class MessageID
  {
    #region Public props

    public Guid GUID
    {
      get { return _guid; }

      set
      {
        if (_guid != value)
        {
          _guid = value;
          // Resetting the cache to Common marks the cached class as stale, so the Class getter
          // decodes it again on the next read.
          _class = InfoClass.Common;
        }
      }
    }

    [IgnoreDataMember]
    public InfoClass Class
    {
      get
      {
        if (_class == InfoClass.Common)
        {
          // Guid.ToByteArray puts the lowest byte of the first group first, so this is the byte
          // that Class decodes and replaces.
          var buf = _guid.ToByteArray();
          _class = (InfoClass)buf[0];
        }

        return _class;
      }

      set
      {
        if (value != Class)
        {
          byte[] id = _guid.ToByteArray();
          id[0] = (byte)value;
          // Going through GUID resets the cache, so the next read decodes the new byte.
          GUID = new Guid(id);
        }
      }
    }

    public bool ContainsClass { get { return Class != 0; } } 

    #endregion

    /// <summary>
    /// Comparison based on the first byte only.
    /// </summary>
    public bool doesMatch(Guid guid_)
    {
      return _guid.ToByteArray()[0] == guid_.ToByteArray()[0];
    }


    #region Implicit conversions

    public static implicit operator Guid(MessageID id_)
    {
      return id_.GUID;
    }

    public static implicit operator Guid?(MessageID id_)
    {
      return id_?.GUID;
    }

    public static implicit operator MessageID(Guid guid_)
    {
      return new MessageID { GUID = guid_ };
    }

    #endregion


    #region Object

    public override bool Equals(object obj)
    {
      return obj is MessageID && _guid.Equals((obj as MessageID)._guid);
    }

    public override int GetHashCode()
    {
      return _guid.GetHashCode();
    }

    public override string ToString()
    {
      return _guid.ToString();
    }

    #endregion


    Guid _guid = Guid.Empty;
    [NonSerialized]
    InfoClass _class;
  }
}
