using System.IO;
using rallavio;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * Device notify response. This doesn't have any content at the moment. Its only used to acknowledge the receipt of 
     * the device respose. In this way, whenever we need we can add parameters to the response.
     */
    public class DeviceNotifyResp : Message
    {
        //====================================================================

        private const int    _ncVersion = 1;

        //====================================================================
        
        //--------------------------------------------------------------------

        #region ### overrides  
        
        /**
         * Binarize data
         */
        public override byte[] Data {
            // The body is only the version number; fields can be added later behind a version
            // bump.
            get {
                using (var ms = new MemoryStream()) {
                    using (var stmData = new BinaryWriter(ms)) {
                        // Writing the version keeps the reply readable by the matching reader in
                        // the setter.
                        ms.writePacked(_ncVersion);

                        return ms.ToArray();
                    }
                }
            }
            set {
                using (var ms = new MemoryStream(value)) {
                    using (var stmData = new BinaryReader(ms)) {
                        // Check if it is of current ver
                        var nVer = (int)ms.readPacked();
                        // A newer sender is refused even though this message carries nothing else
                        // to read.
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
        public DeviceNotifyResp() { }
        public DeviceNotifyResp(MessageID id_) : base(id_) { }

        #endregion
        #endregion
    }   // Class DeviceNotifyResp
}   // Namespace rallavio.aip
