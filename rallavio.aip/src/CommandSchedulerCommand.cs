/*
 * Carries a Command together with optional scheduling data and converts it to and from bytes. The
 * Data getter writes a version number, then a flag byte marking which optional fields follow, then
 * the Command's own bytes, then each present optional field. The setter reads them back in the
 * same order and leaves absent fields null. The flag bits and the field order must change together
 * on both sides. UserID and DeviceID forward to the wrapped Command, so Command must be assigned
 * before they are set.
 */
using System;
using System.Diagnostics;
using System.IO;
using rallavio;
using System.Linq;
using System.Xml.Linq;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * Command scheduler command
     */
    public class CommandSchedulerCommand : Message
    {
        //====================================================================

        private const int   _ncVersion = 1;

        //====================================================================
        
        // Bool combination stored in a bit-wise flag
        [Flags]
        private enum Flags : byte {
            /// <summary>
            /// Each bit marks one optional field as present in the payload. The bits are
            /// independent, so any combination fits in the single flag byte.
            /// </summary>
            Schedule    = 0x01,
            ScheduleID  = 0x02,
            TimeSet     = 0x04,
            TimeReset   = 0x08,
            Remark      = 0x10,
        };
        
        //====================================================================
        
        /**
         * Command
         */
        public Command  Command { get; set; }

        /**
         * Schedule
         */
        public Schedule Schedule { get; set; }

        /**
         * Schedule ID
         */
        public long?    ScheduleID { get; set; }

        /**
         * Time
         */
        public DateTime? TimeSet { get; set; }
        /**
         * Time
         */
        public DateTime? TimeReset { get; set; }

        // Remark
        public string Remark { get; set; }

        /**
         * Indicates whether the command scheduler command has expired.
         */
        public bool IsExpired =>
            TimeReset != null &&
            (
                TimeReset <= DateTime.UtcNow ||
                TimeReset < Schedule?.calcNext(DateTime.UtcNow) ||
                Schedule?.Mode == Schedule.RepeatMode.OneTime
            );

        //--------------------------------------------------------------------

        #region ### overrides  
        
        /**
         * Binarize data
         */
        public override byte[] Data {
            get {
                using (var ms = new MemoryStream()) {
                    ms.writePacked(_ncVersion);

                    // Example: with only Schedule and Remark set, the flags are 0x01 | 0x10 =
                    // 0x11. The reader then skips ScheduleID and both times.
                    var eFlags =
                        (this.Schedule != null       ? Flags.Schedule   : 0) |
                        (ScheduleID.HasValue  ? Flags.ScheduleID  : 0) |
                        (TimeSet.HasValue     ? Flags.TimeSet     : 0) |
                        (TimeReset.HasValue   ? Flags.TimeReset   : 0) |
                        (Remark != null       ? Flags.Remark      : 0);

                    ms.WriteByte((byte)eFlags);

                    // The Command is required and goes before every optional field. A null Command
                    // throws here, because its Data is read unconditionally.
                    ms.write(this.Command.Data, true);

                    // CmdID
                    if (ScheduleID.HasValue) ms.writePacked((ulong)ScheduleID.Value);

                    // Schedule
                    if (this.Schedule != null) ms.write(this.Schedule.XML.ToString());

                    // Time
                    if (TimeSet.HasValue) ms.write(TimeSet.Value);
                    if (TimeReset.HasValue) ms.write(TimeReset.Value);

                    // Remark
                    if (Remark != null) ms.write(Remark);

                    // MemoryStream.ToArray still returns the written bytes after Close, so closing
                    // first loses no data.
                    ms.Close();
                    return ms.ToArray();
                }


            }
            set {
                using (var ms = new MemoryStream(value)) {
                    // Check if it is of current ver
                    var nVer = (int)ms.readPacked();
                    // Only payloads from a newer version are rejected. Equal or lower versions are
                    // parsed with the current layout.
                    if (nVer > _ncVersion)
                        throw new VersionException(nVer, _ncVersion);

                    // The flag byte sits between the version and the Command, exactly where the
                    // getter wrote it, and every optional read below depends on it.
                    var eFlags = (Flags)(byte)ms.ReadByte();

                    // MCommand
                    this.Command = new Command { Data = ms.readBytes() };

                    // Command ID
                    this.ScheduleID = eFlags.HasFlag(Flags.ScheduleID)    ? (long?)ms.readPacked()  : null;

                    // Schedule
                    this.Schedule = !eFlags.HasFlag(Flags.Schedule)       ? null: new Schedule { XML = XElement.Parse(ms.readString()) };

                    // Time
                    this.TimeSet = !eFlags.HasFlag(Flags.TimeSet)         ? null : (DateTime?)ms.readDateTime();
                    // Each optional field is read only when its flag is set and is otherwise reset
                    // to null, so a reused instance keeps no stale values.
                    this.TimeReset = !eFlags.HasFlag(Flags.TimeReset)     ? null : (DateTime?)ms.readDateTime();

                    // Remark
                    this.Remark = eFlags.HasFlag(Flags.Remark)            ? ms.readString() : null;
                }
            }
        }
        #endregion

        //--------------------------------------------------------------------

        /**
         * Quick acces to command User ID.
         */
        public int? UserID {
            get {
                // Returns null when no Command is attached, instead of throwing.
                return this.Command?.UserId;
            }

            set {
                // Debug.Assert only checks in debug builds. In release builds, a null Command
                // makes the next line throw.
                Debug.Assert(this.Command != null);
                this.Command.UserId = value;
            }
        }

        /**
         * Quick acces to command Device ID.
         */
        public int? DeviceID {
            get {
                return this.Command?.DeviceId;
            }

            set {
                Debug.Assert(this.Command != null);
                // The value must be non-null: it is unwrapped with .Value, which throws
                // InvalidOperationException for null.
                this.Command.DeviceId = value.Value;
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor.
         */
        public CommandSchedulerCommand() { }
        public CommandSchedulerCommand(MessageID id_) : base(id_) { }
        /// <summary>
        /// Schedule is shared with the source instead of copied.
        /// </summary>
        public CommandSchedulerCommand(CommandSchedulerCommand cmd_) {
            // The wrapped Command is rebuilt through Command's copy constructor. The remaining
            // fields are plain assignments of values and string references.
            this.Command = new Command(cmd_.Command);
            this.Schedule = cmd_.Schedule;
            this.ScheduleID = cmd_.ScheduleID;
            this.TimeSet = cmd_.TimeSet;
            this.TimeReset = cmd_.TimeReset;
            this.Remark = cmd_.Remark;
        }

        #endregion
    }   // Class CommandSchedulerCommand
}   // Namespace rallavio.aip
