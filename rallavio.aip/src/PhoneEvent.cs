/*
 * Serializes a phone event for a line, with an optional call ID and extension, and writes no
 * version number. The layout is the event code, the line number, a flag word and then the flagged
 * optionals. Reading follows the same order and uses the flag bits to decide which optionals are
 * present.
 */
using System.IO;
using rallavio;  // for stream read/write functions

namespace rallavio.aip
{
    //------------------------------------------------------------------------

    public class PhoneEvent : Message
    {
        //--------------------------------------------------------------------

        #region ### member fields
        /**
         * The event that is happening on Physical Device
         */
        public PhoneEventEnum Event { get; set; }

        /**
         * line number
         */
        public string LineNumber { get; set; }

        /**
         * call ID for call related events
         */
        public int? CallID { get; set; }

        /**
         * Exten for call related events
         */
        public string Exten { get; set;}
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
                        // Save member fields into packets
                        ms.writePacked((byte)this.Event);
                        // The line number is unconditional and always directly follows the event
                        // code.
                        ms.write(LineNumber);

                        ulong flag = ((CallID.HasValue)? 0x01ul : 0) |
                                    ((Exten != null) ? 0x02ul : 0);
                        // Bit 0x01 announces a call ID and bit 0x02 an extension. Example: both
                        // set gives 3, and both optionals follow in that order.
                        ms.writePacked(flag);   // 0x01 has call id, 0x02 has exten

                        if (CallID.HasValue)
                        {
                            ms.writePackedSigned(CallID.Value);
                        }

                        if (Exten != null)
                        {
                            ms.write(Exten);
                        }

                        // The buffer is taken while the writer is still open, before the using
                        // blocks dispose it.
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
                        // Save packets into member fields
                        this.Event = (PhoneEventEnum)(int)ms.readPacked();
                        // The line number is read before the flag word, matching the write order.
                        this.LineNumber = ms.readString();

                        ulong flag = ms.readPacked();
                        // A clear bit skips the assignment, so a reused instance keeps its earlier
                        // CallID or Exten.
                        if ((flag & 0x01ul) != 0ul)
                        {
                            CallID = (int?)ms.readPackedSigned();
                        }

                        if ((flag & 0x02ul) != 0ul)
                        {
                            // The extension is read last, because the getter writes it after the
                            // call ID.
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
        public PhoneEvent() : base() { }

        /**
         * Constructor with id
         */
        public PhoneEvent(MessageID id_) : base(id_) { }

        #endregion

        //--------------------------------------------------------------------
    }
}
