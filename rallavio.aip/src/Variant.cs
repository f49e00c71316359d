/*
 * Wraps a single boxed value and writes it as a one-byte type tag followed by a type-specific
 * encoding. read reverses this. The Type property picks the tag from the runtime type of Value,
 * and write and read switch on that tag, so each tag must map to the same encoding in both
 * switches. A value of any other type writes only tag 0, and reading it yields null.
 */
using System;
using System.IO;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * Class for storing variants
     */
    public class Variant {
        //--------------------------------------------------------------------

        // Types we support
        [Flags]
        private enum DataType : byte {
            /// <summary>
            /// Tag 0 is written for any unrecognized runtime type or for a null Value, and no
            /// payload follows it.
            /// </summary>
            Unsupported = 0,
            /// <summary>
            /// Signed is combined with a width to form the signed variant. For example, Signed |
            /// Short = 0x05 is a short, while Short alone, 0x04, is a ushort.
            /// </summary>
            Signed      = 0x01,
            Byte        = 0x02,
            Short       = 0x04,
            /// <summary>
            /// Byte | Short = 0x06 stands for uint, and adding Signed gives 0x07 for int.
            /// </summary>
            Integer     = Byte  | Short,
            Long        = 0x08,
            /// <summary>
            /// These combinations are used as whole tag values, not tested bit by bit. Their values
            /// are String 0x0A, Float 0x0D and Double 0x0F.
            /// </summary>
            String      = Long  | Byte,
            Float       = Long  | Short | Signed,
            Double      = Long  | Short | Byte | Signed,
            DateTime    = 0x10,
            /// <summary>
            /// ByteArray is 0x12. It shares the 0x10 bit with DateTime but is matched as a distinct
            /// exact value.
            /// </summary>
            ByteArray   = DateTime | Byte,
        }

        //--------------------------------------------------------------------

        /**
         * Current Value
         */
        public object Value { get; set; }

        //--------------------------------------------------------------------
        
        /**
         * Write to network
         */
        public void write (Stream stream_) {
            // Type is taken once, so the tag written and the case chosen below always agree.
            var eType = Type;

            // Write the DataType
            stream_.WriteByte((byte)eType);

            // An unsupported or null value stops after its tag byte, and the reader then consumes
            // just that byte.
            if (eType == DataType.Unsupported) return;

            switch (eType) {
                // A byte is written raw rather than packed, and the reader takes it back with a
                // plain ReadByte.
                case DataType.Byte:     stream_.WriteByte( (byte)Value); break;
                case DataType.Signed    | DataType.Byte:
                                        stream_.writePackedSigned((sbyte)Value); break;

                case DataType.Short:    stream_.writePacked((ushort)Value); break;
                case DataType.Signed    | DataType.Short:
                                        stream_.writePackedSigned((short)Value); break;

                case DataType.Integer:  stream_.writePacked((uint)Value); break;
                case DataType.Signed    | DataType.Byte    | DataType.Short:
                                        stream_.writePackedSigned((int)Value); break;

                case DataType.Long:     stream_.writePacked((ulong)Value); break;
                case DataType.Signed    | DataType.Long:
                                        stream_.writePackedSigned((long)Value); break;

                // Float and double use the stream helpers for fixed-size values, not packing.
                case DataType.Float:    stream_.write((float)Value); break;

                case DataType.Double:   stream_.write((double)Value); break;

                case DataType.DateTime: stream_.write((DateTime)Value); break;

                case DataType.String:   stream_.write((String)Value); break;
                // The byte array is written with the same two-argument call used for Command data,
                // and readBytes takes it back.
                case DataType.ByteArray:stream_.write((byte[])Value, true);break;
            }
        }

        //--------------------------------------------------------------------

        /**
         * Read from stream
         */
        public Variant read(Stream stream_) {
            // Value is reset first, so a tag that matches no case leaves it null rather than
            // keeping an earlier value.
            Value = null;

            switch ((DataType)(byte)stream_.ReadByte()) {
                case DataType.Byte:     Value = (byte)stream_.ReadByte(); break;
                case DataType.Signed    | DataType.Byte:
                                        Value = (sbyte)stream_.readPackedSigned(); break;

                case DataType.Short:    Value = (ushort)stream_.readPacked(); break;
                case DataType.Signed    | DataType.Short:
                                        Value = (short)stream_.readPackedSigned(); break;

                case DataType.Integer:  Value = (uint)stream_.readPacked(); break;
                case DataType.Signed    | DataType.Byte    | DataType.Short:
                                        Value = (int)stream_.readPackedSigned(); break;

                case DataType.Long:     Value = stream_.readPacked(); break;
                case DataType.Signed    | DataType.Long:
                                        Value = stream_.readPackedSigned(); break;

                case DataType.Float:    Value = stream_.readSingle(); break;

                case DataType.Double:   Value = stream_.readDouble(); break;

                case DataType.DateTime: Value = stream_.readDateTime(); break;

                case DataType.String:   Value = stream_.readString(); break;
                case DataType.ByteArray:Value = stream_.readBytes(); break;
            }

            // Returning this allows new Variant().read(stream) in a single expression.
            return this;
        }
        //--------------------------------------------------------------------

        private DataType Type {
            // The checks pick the tag from the exact runtime type. Each cast in write then unboxes
            // the same type, e.g. a boxed int gets 0x07 and is unboxed as int.
            get {
                return  Value is byte       ? DataType.Byte     :
                        Value is sbyte      ? DataType.Signed   | DataType.Byte     :
                        Value is ushort     ? DataType.Short    :
                        Value is short      ? DataType.Signed   | DataType.Short    :
                        Value is uint       ? DataType.Integer  :
                        Value is int        ? DataType.Signed   | DataType.Byte     | DataType.Short      :
                        Value is ulong      ? DataType.Long     :
                        Value is long       ? DataType.Signed   | DataType.Long     :
                        Value is float      ? DataType.Float    :
                        Value is double     ? DataType.Double   :
                        Value is DateTime   ? DataType.DateTime :
                        Value is string     ? DataType.String   :
                        Value is byte[]     ? DataType.ByteArray:
                                              DataType.Unsupported;
            }
        }

        //--------------------------------------------------------------------
    }   // class Variant    
}   // namespace rallavio.aip
