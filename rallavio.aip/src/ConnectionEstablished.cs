/*
 * ConnectionEstablished is a message whose whole payload is its format version. Data writes that
 * version, and the setter reads it back and throws VersionException when it is newer than this
 * class supports.
 */
using System.IO;
using System.Linq;

namespace rallavio.aip
{
    public class ConnectionEstablished : Message
    {
        private const int _ncVersion = 1;

        #region constructors
        public ConnectionEstablished()
        {
        }
        public ConnectionEstablished(MessageID id_)
            : base(id_)
        {
        }
        #endregion constructors

        #region Message
        /// <summary>
        /// Represents runtime bytes about a system requests.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                using(var ms = new MemoryStream())
                {
                    using(var bw = new BinaryWriter(ms))
                    {
                        rallavio.stream.writePacked(ms, _ncVersion);
                        return ms.ToArray();
                    }
                }
            }
            set
            {
                using(var ms = new MemoryStream(value))
                {
                    using(var br = new BinaryReader(ms))
                    {
                        var nver = (int)rallavio.stream.readPacked(ms);
                        // Nothing else is read, so any bytes after the version are ignored.
                        if(nver > _ncVersion) throw new VersionException(nver, _ncVersion);
                    }
                }
            }
        }
        #endregion Message
    }
}
