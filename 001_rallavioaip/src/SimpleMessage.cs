using System;
using System.Linq;
using System.IO;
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
      return (Content is T) ? Content as T : null;
    }
     
    private object _content;
    private byte[] _data;
    static readonly BinaryFormatter _serializer = new BinaryFormatter();
  }
}
