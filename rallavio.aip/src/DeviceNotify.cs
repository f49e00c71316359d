/*
 * Serializes a list of device type base integers as a version, a presence flag, a signed count and
 * the signed values, and restores them in that order. The setter always replaces DeviceTypeBase
 * with a new list. When the presence flag is false, the list is therefore empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using rallavio;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * Device notify
     */
    public class DeviceNotify : Message
    {
        //====================================================================

        private const int    _ncVersion = 1;

        //====================================================================

        /**
         * Device Type Base
         */
        public List<int> DeviceTypeBase { get; private set; }
            = new List<int>();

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

                        // The bool presence marker comes before the count, and the reader checks
                        // it before reading any count.
                        ms.write(DeviceTypeBase != null);
                        if (DeviceTypeBase != null) {
                            ms.writePackedSigned(DeviceTypeBase.Count);

                            foreach (var devtb in DeviceTypeBase)
                                ms.writePackedSigned(devtb);
                        }

                        // ToArray runs before the writer and stream are disposed, so the returned
                        // buffer holds everything written above.
                        return ms.ToArray();
                    }
                }
            }
            set {
                using (var ms = new MemoryStream(value)) {
                    using (var stmData = new BinaryReader(ms)) {
                        // Check if it is of current ver
                        var nVer = (int)ms.readPacked();
                        if (nVer > _ncVersion)
                            throw new VersionException(nVer, _ncVersion);

                        // Type Base
                        DeviceTypeBase = new List<int>();
                        if (ms.readBoolean()) {
                            var lCnt = ms.readPackedSigned();
                            // A count larger than the bytes left is rejected before the loop. A
                            // zero or negative count adds nothing, because the loop tests lCnt-- >
                            // 0.
                            if (lCnt > ms.Length - ms.Position)
                                throw new InvalidDataException("Element count exceeds message size");
                            while (lCnt-- > 0) DeviceTypeBase.Add((int)ms.readPackedSigned());
                        }
                    }
                }
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor
         */
        public DeviceNotify() { }
        public DeviceNotify(MessageID id_) : base(id_) { }

        #endregion
        #endregion
    }   // Class DeviceNotify
}   // Namespace rallavio.aip
