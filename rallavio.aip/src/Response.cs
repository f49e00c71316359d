/*
 * Serves as the base for plain request acknowledgements, whose payload is only a version number.
 * The setter reads that number and rejects anything newer.
 */
using rallavio;
using System.IO;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /// <summary>
    /// Base class for simple response to all requests
    /// </summary>
    public class Response : Message
    {
        //====================================================================

        private const int    _ncVersion = 1;

        //--------------------------------------------------------------------

        #region ### overrides  
        
        /**
         * Binarize data
         */
        public override byte[] Data {
            get {
                using (var ms = new MemoryStream()) {
                    using (var stmData = new BinaryWriter(ms)) {
                        ms.writePacked(_ncVersion);

                        // The bytes are taken before the writer is disposed. They contain nothing
                        // but the packed version.
                        return ms.ToArray();
                    }
                }
            }
            set {
                using (var ms = new MemoryStream(value)) {
                    using (var stmData = new BinaryReader(ms)) {
                        // Check if it is of current ver
                        var nVer = (int)ms.readPacked();
                        // Only a newer version throws. Equal or older payloads are accepted,
                        // because nothing else follows in the stream.
                        if (nVer > _ncVersion)
                            throw new VersionException(nVer, _ncVersion);
                    }
                }
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor
         */
        public Response () {}
        /// <summary>
        /// Forwards the message ID to the base class. The parameterless constructor leaves it to
        /// the base default.
        /// </summary>
        public Response (MessageID id_) : base(id_) {}

        #endregion
        #endregion
    }   // Class Response
}   // Namespace rallavio.aip
