/*
 * Serializes a case, DPU and user ID triple plus an optional execution record into bytes and back.
 * The getter writes a version, a flag byte, three packed IDs and, when HistoryID is present, the
 * history ID and Time. The setter reads the same sequence and uses the IsExecuted bit to decide
 * whether the history pair follows.
 */
using System;
using System.IO;
using rallavio;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * DPUCommand
     */
    public class DpuCommand : Message
    {
        //====================================================================

        private const int    _ncVersion = 1;

        //====================================================================
        
        // Bool combination stored in a bit-wise flag
        [Flags]
        private enum Flags : byte {
            /// <summary>
            /// IsActive carries the bool itself. IsExecuted is set whenever HistoryID is non-null,
            /// and it gates the trailing history ID and Time.
            /// </summary>
            IsActive    = 0x01,
            IsExecuted  = 0x02,
        };
        
        //====================================================================
        
        public long CaseID      { get; set; }
        public int DpuID        { get; set; }
        public bool IsActive    { get; set; }
        // user ID
        public int UserID       { get; set; }
        // History fields
        public long?  HistoryID { get; set; }
        public DateTime? Time   { get; set; }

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

                        var eFlags =
                              (IsActive ? Flags.IsActive : 0)
                            | (HistoryID != null ? Flags.IsExecuted : 0);
                        ms.WriteByte((byte)eFlags);
                        // Signed IDs are cast to ulong for packing and cast back on read. With
                        // unchecked arithmetic, a CaseID of -1 becomes 0xFFFFFFFFFFFFFFFF and
                        // comes back as -1.
                        ms.writePacked((ulong)CaseID);
                        ms.writePacked((ulong)DpuID);
                        ms.writePacked((ulong)UserID);

                        if (HistoryID != null) {
                            ms.writePacked((ulong)HistoryID);
                            // Time is written only alongside HistoryID and is cast to DateTime, so
                            // it must be set whenever HistoryID is. A null Time here throws.
                            ms.write((DateTime)Time);
                        }
                    }
                    // Disposing the BinaryWriter has already closed ms, but MemoryStream.ToArray
                    // still works on a closed stream.
                    return ms.ToArray();
                }
            }
            set {
                using (var ms = new MemoryStream(value)) {
                    using (var stmData = new BinaryReader(ms)) {
                        // Check if it is of current ver
                        var nVer = (int)ms.readPacked();
                        if (nVer > _ncVersion)
                            throw new VersionException(nVer, _ncVersion);

                        var eFlags = (Flags)(byte)ms.ReadByte();
                        CaseID = (long)ms.readPacked();
                        DpuID = (int)ms.readPacked();
                        UserID = (int)ms.readPacked();

                        // HistoryID and Time are keyed to the same bit, so after reading they are
                        // either both filled or both null.
                        HistoryID = eFlags.HasFlag(Flags.IsExecuted)
                                                ? (long?)ms.readPacked() : null;
                        Time = eFlags.HasFlag(Flags.IsExecuted)
                                                ? (DateTime?)ms.readDateTime() : null;
                        IsActive = eFlags.HasFlag(Flags.IsActive);
                    }
                }
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor.
         */
        public DpuCommand() { }
        public DpuCommand(MessageID id_) : base(id_) { }
        public DpuCommand(DpuCommand cmd_) {
            // Copies by serializing the source and parsing the bytes, so exactly the fields
            // carried by Data are duplicated.
            this.Data = cmd_.Data;
        }

        #endregion
        #endregion
    }   // Class DPUCommand
}   // Namespace rallavio.aip
