/*
 * Carries an arbitrary object as a message by compressing its BinaryFormatter serialization with
 * Deflate. Content and Data each build themselves lazily from the other and cache the result. A
 * custom binder limits deserialization to an allowed set of types.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;

namespace rallavio.aip
{
  [Obsolete("Use reflMessage instead.")]
  public class SimpleMessage : Message
  {
    public SimpleMessage(MessageID id_)
    : base(id_)
    {
    }

    public SimpleMessage()
    {
    }

    public SimpleMessage(object content_)
    {
      Content = content_;
    }

    public object Content
    {
      get
      {
        // Deserializes only when no object is cached and bytes exist, and keeps the result in
        // _content.
        if (_content == null && _data != null)
        {
          using (MemoryStream strIn = new MemoryStream(_data))
          using (DeflateStream compStrm = new DeflateStream(strIn, CompressionMode.Decompress, true))
            _content = _serializer.Deserialize(compStrm);
        }
        return _content;
      }
      set
      {
        _content = value;
        // Dropping the bytes makes the next Data read serialize the new content.
        _data = null;
      }
    }

    public override byte[] Data
    {
      get
      {
        if (_data == null && _content != null)
        {
          using (MemoryStream strOut = new MemoryStream())
          {
            // The deflate stream must be disposed before ToArray so that its last compressed block
            // is flushed into strOut; leaveOpen keeps strOut usable after that.
            using (DeflateStream compStrm = new DeflateStream(strOut, CompressionMode.Compress, true))
              _serializer.Serialize(compStrm, _content);

            _data = strOut.ToArray();
          }
        }
        return _data;
      }
      set
      {
        _data = value;
      }
    }

    public T Get<T>() where T : class
    {
      // Returns null when Content is null or of another type.
      return (Content is T) ? Content as T : null;
    }
     
    private object _content;
    private byte[] _data;
    static readonly BinaryFormatter _serializer = new BinaryFormatter { Binder = new ContentBinder() };

    /// <summary>
    /// Content comes from other hosts: only plain values, generic collections and the project's own
    /// types are built from it.
    /// </summary>
    sealed class ContentBinder : SerializationBinder
    {
      public override Type BindToType(string sAssembly_, string sType_)
      {
        var type = Type.GetType(sType_ + ", " + sAssembly_);
        if (type == null || !isAllowed(type))
          throw new SerializationException("Type not allowed in a message: " + sType_);
        return type;
      }

      static bool isAllowed(Type type_)
      {
        // Arrays, generic collections and Nullable types pass only if every element or type
        // argument does; for example, List<int[]> passes because int is primitive.
        if (type_.IsArray)
          return isAllowed(type_.GetElementType());
        if (type_.IsGenericType && (type_.Namespace == "System.Collections.Generic" || type_.GetGenericTypeDefinition() == typeof(Nullable<>)))
          return type_.GetGenericArguments().All(isAllowed);
        // Other types pass if they are primitive, an enum, one of the listed value types, or from
        // an assembly named aip or whose name starts with rallavio.
        var sAssembly = type_.Assembly.GetName().Name;
        return type_.IsPrimitive || type_.IsEnum || _arcValueTypes.Contains(type_) || sAssembly == "aip" || sAssembly.StartsWith("rallavio");
      }

      static readonly Type[] _arcValueTypes = { typeof(string), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(Guid), typeof(Version), typeof(System.Net.IPAddress) };
    }
  }
}
