/*
 * CaseCommand is a message carrying one operation on a case, with an optional postponement time,
 * signal ID, case ID, operation ID, operation time and user ID. Data writes a version, the
 * operation, a bit mask of the present fields, then each present field in bit order. The setter
 * reads the same layout and leaves absent fields null.
 */
using System;
using System.IO;

namespace rallavio.aip
{
    /// <summary>
    /// Represents event control service.
    /// </summary>
    public class CaseCommand : Message
    {
        private const int _ncVersion = 1;

        #region constructors
        /// <summary>
        /// Init a new instance of <see cref="CaseCommand"/> class.
        /// </summary>
        public CaseCommand()
        {
        }
        /// <summary>
        /// Init a new instance of <see cref="CaseCommand"/> class with given identifier.
        /// </summary>
        public CaseCommand(MessageID id_)
            : base(id_)
        {
        }
        /// <summary>
        /// Copies the seven payload properties; the identifier comes from the implicit
        /// parameterless base constructor.
        /// </summary>
        public CaseCommand(CaseCommand cmd_)
        {
            OperationID = cmd_.OperationID;
            OperationTime = cmd_.OperationTime;
            Operation = cmd_.Operation;
            Postponed = cmd_.Postponed;
            SignalID = cmd_.SignalID;
            CaseID = cmd_.CaseID;
            UserID = cmd_.UserID;
        }
        #endregion constructors

        #region properties
        public Int64? OperationID { get; set; }
        public DateTime ? OperationTime { get; set; }
        public CaseOperation Operation { get; set; }
        public DateTime? Postponed { get; set; }
        public Int64? SignalID { get; set; }
        public Int64? CaseID { get; set; }
        public Int32? UserID { get; set; }
        #endregion properties

        #region Message
        /// <summary>
        /// Gets or sets the property value from specified raw data.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                using(var ms = new MemoryStream())
                {
                    rallavio.stream.writePacked(ms, _ncVersion); //version
                    // Operation is written as a full Int64 rather than packed, which matches
                    // readInt64 in the setter.
                    rallavio.stream.write(ms, (Int64)Operation);
                    // Postponed is sent only for the Postpone operation, and SignalID only for
                    // other operations; the one not sent reads back as null. Example: Postpone
                    // with Postponed, SignalID and CaseID set gives the mask 0x0001 | 0x0004 =
                    // 0x05, and SignalID is not written.
                    var _mask = (UInt64)((Postponed.HasValue && (Operation == CaseOperation.Postpone) ? 0x0001 : 0x0000) |
                        (SignalID.HasValue && (Operation != CaseOperation.Postpone) ? 0x0002 : 0x0000) |
                        (CaseID.HasValue ? 0x0004 : 0x0000) |
                        (OperationID.HasValue ? 0x8 : 0x0000) |
                        (OperationTime.HasValue ? 0x10 : 0x0000) |
                        (UserID.HasValue ? 0x0020 : 0x0000));
                    rallavio.stream.writePacked(ms, _mask);
                    if((_mask & 0x0001) != 0x0000) rallavio.stream.write(ms, Postponed.Value);
                    if((_mask & 0x0002) != 0x0000) rallavio.stream.write(ms, SignalID.Value);
                    if((_mask & 0x0004) != 0x0000) rallavio.stream.write(ms, CaseID.Value);
                    if((_mask & 0x0008) != 0x0000) rallavio.stream.write(ms, OperationID.Value);
                    if((_mask & 0x0010) != 0x0000) rallavio.stream.write(ms, OperationTime.Value);
                    // UserID uses the signed packed form and is read back with readPackedSigned.
                    if((_mask & 0x0020) != 0x0000) rallavio.stream.writePackedSigned(ms, UserID.Value);
                    return ms.ToArray();
                }
            }
            set
            {
                using(var ms = new MemoryStream(value))
                {
                    var _ver = (int)rallavio.stream.readPacked(ms);
                    // Data from a newer format version is refused before any field is read.
                    if (_ver > _ncVersion) throw new VersionException(_ver, _ncVersion);
                    Operation = (CaseOperation)rallavio.stream.readInt64(ms);
                    var _mask = rallavio.stream.readPacked(ms);
                    Postponed = (_mask & 0x0001) != 0x0000 ? rallavio.stream.readDateTime(ms) : (DateTime?)null;
                    SignalID = (_mask & 0x0002) != 0x0000 ? rallavio.stream.readInt64(ms) : (Int64?)null;
                    CaseID = (_mask & 0x0004) != 0x0000 ? rallavio.stream.readInt64(ms) : (Int64?)null;
                    OperationID = (_mask & 0x0008) != 0x0000 ? rallavio.stream.readInt64(ms) : (Int64?)null;
                    OperationTime = (_mask & 0x0010) != 0x0000 ? rallavio.stream.readDateTime(ms) : (DateTime?)null;
                    UserID = (_mask & 0x0020) != 0x0000 ? (Int32)rallavio.stream.readPackedSigned(ms) : (Int32?)null;
                }
            }
        }
        #endregion Message
    }
}
