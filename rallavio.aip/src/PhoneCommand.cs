/*
 * Serializes a phone command for a line, with an optional call ID and extension, and writes no
 * version number. The getter writes the command code, the line number, a flag word whose bits mark
 * which optionals follow, and then those optionals. The setter mirrors that order, so the flag
 * bits and field order must change together.
 */
using System.IO;
using rallavio;  // for stream read/write functions

namespace rallavio.aip
{
    //------------------------------------------------------------------------

    public class PhoneCommand : Message
    {
        //--------------------------------------------------------------------

        #region ### member fields
        /**
         * The command to execute on physical device
         */
        public PhoneCommandEnum Command { get; set; }

        /**
         * Line number
         */
        public string LineNumber { get; set; }

        /**
         * Call ID for call related command
         */
        public int? CallID { get; set; }

        /**
         * Exten for make call command
         */
        public string Exten { get; set; }
        #endregion

        //--------------------------------------------------------------------

        #region ### overrides
        /**
         * Read or write to data
         */
        public override byte[] Data
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    using (var stmData = new BinaryWriter(ms))
                    {
                        // Serialize member fields into packets
                        ms.writePacked((byte)this.Command);
                        // The line number is always written, directly after the command code, and
                        // the reader expects it there.
                        ms.write(LineNumber);

                        // Example: with CallID set and Exten null, the flag is 0x01, so only the
                        // signed call ID follows.
                        ulong flag = ((CallID.HasValue)? 0x01ul : 0) |
                                    ((Exten != null) ? 0x02ul : 0);
                        ms.writePacked(flag);   // 0x01 has call id, 0x02 has exten

                        if (CallID.HasValue)
                        {
                            // Signed packing matches the readPackedSigned call in the setter,
                            // which restores negative IDs.
                            ms.writePackedSigned(CallID.Value);
                        }

                        if (Exten != null)
                        {
                            ms.write(Exten);
                        }

                        // ToArray runs inside the using blocks, before the writer is disposed.
                        return ms.ToArray();
                    }
                }
            }
            set
            {
                using (var ms = new MemoryStream(value))
                {
                    using (var stmData = new BinaryReader(ms))
                    {
                        // Deserialize packets into member fields
                        this.Command = (PhoneCommandEnum)(byte)ms.readPacked();
                        this.LineNumber = ms.readString();

                        ulong flag = ms.readPacked();
                        // Optional fields are assigned only when their bit is set. Otherwise
                        // CallID and Exten keep the values they already had.
                        if ((flag & 0x01ul) != 0ul)
                        {
                            CallID = (int)ms.readPackedSigned();
                        }

                        if ((flag & 0x02ul) != 0ul)
                        {
                            Exten = ms.readString();
                        }
                    }
                }
            }
        }
        #endregion

        //--------------------------------------------------------------------

        #region ### (de)serialization

        /**
         * Default constructor
         */
        public PhoneCommand() : base() { }

        /**
         * Constructor with id
         */
        public PhoneCommand(MessageID id_) : base(id_) { }

        #endregion

        //--------------------------------------------------------------------
    }
}
