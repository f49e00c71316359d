/*
 * Wraps a Guid whose ToByteArray bytes encode a unit identity: byte 0 is the InfoClass, bytes 1 to
 * 3 a 24-bit type, the rest an instance part. Class and Type are decoded lazily into cached
 * fields. Setting GUID resets those caches, and the Class and Type setters rebuild the bytes and
 * go through GUID. Equality, hashing and ordering use the whole Guid, while doesMatch compares
 * only the parts the id specifies.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace rallavio.aip
{
  [Serializable]
  public class UnitID : IComparable<UnitID>
  {
    private Guid    _guid    = Guid.Empty;
    /// <summary>
    /// Caches decoded from _guid; they are not serialized, and a zero or null value means not yet
    /// computed.
    /// </summary>
    [NonSerialized] private InfoClass  _class;
    [NonSerialized] private UInt32     _uType;
    [NonSerialized] private Boolean?   _bInstance;
    [NonSerialized] private Boolean?   _bType;

    public Guid GUID
    {
      get
      {
        return _guid;
      }
      set
      {
        if(_guid != value)
        {
          _guid      = value;
          _class     = InfoClass.Common;
          _uType     = 0;

          _bInstance = null;
          _bType     = null;
        }
      }
    }

    [XmlIgnore]
    public InfoClass Class
    {
      get
      {
        // Common is zero and doubles as the not-computed marker, so a Common class is re-read from
        // byte 0 each time.
        if(_class == InfoClass.Common)
        {
          _class = (InfoClass) _guid.ToByteArray()[0];
        }

        return _class;
      }

      set
      {
        if(value != Class)
        {
          var bytes = _guid.ToByteArray();
          bytes[0]  = (Byte)value;
          GUID  = new Guid(bytes);
        }
      }
    }

    [XmlIgnore]
    public UInt32 Type
    {
      get
      {
        if(_uType == 0)
        {
          var bytes = _guid.ToByteArray();
          // Bytes 1 to 3 form a little-endian 24-bit number: 0x01, 0x02, 0x03 give 0x030201.
          _uType    = (UInt32)((UInt32)bytes[1] + (UInt32)(bytes[2] << 8) + (UInt32)(bytes[3] << 16));
        }

        return _uType;
      }

      set
      {
        if(value != Type)
        {
          // Only three bytes are written back, so any high byte of value is dropped once past the
          // debug check.
          Debug.Assert((value & 0xff000000) == 0, "Тип модуля – три байта");

          var bytes = _guid.ToByteArray();
          bytes[1]  = (byte)((value >> 0 ) & 0xff);
          bytes[2]  = (byte)((value >> 8 ) & 0xff);
          bytes[3]  = (byte)((value >> 16) & 0xff);
          GUID      = new Guid(bytes);
        }
      }
    }

    public Boolean ContainsInstance
    {
      get
      {
        if(!_bInstance.HasValue)
        {
          _bInstance = _guid.ToByteArray().Skip(4).Any(b => b != 0);
        }

        return _bInstance.HasValue && _bInstance.Value;
      }
    }

    public Boolean ContainsType
    {
      get
      {
        if(!_bType.HasValue)
        {
          _bType = _guid.ToByteArray().Skip(1).Take(3).Any(b => b != 0);
        }

        return _bType.HasValue && _bType.Value;
      }
    }

    public Boolean ContainsClass
    {
      get
      {
        return ((Byte)Class) != 0;
      }
    }

    public Boolean doesMatch(Guid guid_)
    {
        // With an instance part the whole Guid must be equal. With only a type, bytes 0 to 3 must
        // match. Otherwise only the class byte counts, so an id holding just class 0x02 matches
        // every Guid starting with 0x02.
        return ContainsInstance ? (_guid == guid_)
          : ContainsType  ? _guid.ToByteArray().Take(4).SequenceEqual(guid_.ToByteArray().Take(4))
          : _guid.ToByteArray()[0] == guid_.ToByteArray()[0];
    }

    /// <summary>
    /// A null UnitID becomes Guid.Empty, and a null Guid? becomes a null UnitID.
    /// </summary>
    public static implicit operator Guid   (UnitID id_)   => id_ == null ? Guid.Empty : id_.GUID;
    public static implicit operator UnitID (Guid   guid_) => new UnitID { GUID = guid_ };
    public static implicit operator UnitID (Guid?  guid_) => guid_.HasValue ? new UnitID { GUID = guid_.Value } : null;

    public static Boolean operator == (UnitID idA_,  UnitID idB_)  => ReferenceEquals(idA_, null) && ReferenceEquals(idB_, null)  ||  !ReferenceEquals(idA_, null) && idA_.Equals(idB_);
    public static Boolean operator != (UnitID idA_,  UnitID idB_)  => !(idA_ == idB_);

    public         override Boolean Equals     (Object obj)               => (obj is UnitID) && _guid.Equals((obj as UnitID)._guid);
    public         override Int32   GetHashCode()                         => _guid.GetHashCode();
    public         override String  ToString() => _guid.ToString();

    public Int32 CompareTo(Object object_)
    {
      UnitID id = object_ as UnitID;
      // A null or non-UnitID argument sorts this id after it.
      return id == null ? 1 : _guid.CompareTo(id._guid);
    }

    public Int32 CompareTo(UnitID unitID_)
    {
      return unitID_ == null ? 1 : _guid.CompareTo(unitID_._guid);
    }
  }
}
