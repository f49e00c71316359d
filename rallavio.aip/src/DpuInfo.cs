/*
 * Serializes a DPU's Guid and an optional integer ID as a version, a flag byte, the Guid, and the
 * ID only when present. The setter reads the Guid unconditionally and the ID only when its flag is
 * set.
 */
using System;
using System.IO;
using rallavio;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * DPU info
     */
    public class DpuInfo : Message
    {
        //====================================================================

        private const int    _ncVersion = 1;

        //====================================================================
        
        // Bool combination stored in a bit-wise flag
        [Flags]
        private enum Flags : byte {
            /// <summary>
            /// This bit is set only when DpuID has a value.
            /// </summary>
            HasDpuID    = 0x01,
        };
        
        //====================================================================
        /// int ID where -1 is ADHOC device
        public int? DpuID      { get; set; }
        public Guid DpuGuid     { get; set; }

        //--------------------------------------------------------------------

        #region ### overrides  
        
        /**
         * Binarize data
         */
        public override byte[] Data {
            get {
                using (var ms = new MemoryStream()) {
                    ms.writePacked(_ncVersion);
                    var eFlags =
                          (DpuID != null ? Flags.HasDpuID : 0);

                    ms.WriteByte((byte)eFlags);
                    ms.write(DpuGuid);
                    // The ID passes through uint before ulong, so it stays within 32 bits. For
                    // example, -1 is written as 4294967295, and the int cast on read turns it back
                    // into -1.
                    if (DpuID != null)
                        ms.writePacked((ulong)(uint)DpuID.Value);

                    ms.Close();
                    return ms.ToArray();
                }
            }
            set {
                using (var ms = new MemoryStream(value)) {
                    // Check if it is of current ver
                    var nVer = (int)ms.readPacked();
                    if (nVer > _ncVersion)
                        throw new VersionException(nVer, _ncVersion);

                    var eFlags = (Flags)(byte)ms.ReadByte();
                    DpuGuid = ms.readGuid();
                    // When the flag is clear, DpuID is not assigned and keeps any value the
                    // instance already had.
                    if (eFlags.HasFlag(Flags.HasDpuID))
                        DpuID = (int)ms.readPacked();
                }
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor.
         */
        public DpuInfo() { }
        public DpuInfo(MessageID id_) : base(id_) { }
        public DpuInfo(DpuInfo info_) {
            // Both fields are value types or nullable value types, so these assignments fully
            // separate the copy from the source.
            DpuID   = info_.DpuID;
            DpuGuid = info_.DpuGuid;
        }

        #endregion
        #endregion
    }   // Class DpuInfo
}   // Namespace rallavio.aip
