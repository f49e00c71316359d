/*
 * 32-bit integer parameter. The full value travels as a 64-bit integer, while a diff against a
 * previous value travels as a packed signed delta that readDiff adds back.
 */
using System.Diagnostics;
using System.IO;

namespace rallavio.aip
{
    //=============================================================================

    public class ParameterInteger : Parameter
    {

        public override object[] DataRow
        {
            get { return new object[] { (short)Type, Value, null, null, null, null }; }
            set
            {
                Debug.Assert(value != null);
                Debug.Assert(value.Length >= 2);
                Debug.Assert(value[0] is short);
                Debug.Assert((short)value[0] == (short)Type);
                Debug.Assert(value[1] is long);
                // The row holds the value as a long; it is narrowed to int here.
                Value = (int)(long)value[1];
            }
        }

        public int Value
        {
            get;
            set;
        }

        public override void write(BinaryWriter writer_)
        {
            // Widened to long, so the full form is written by the same stream call as
            // ParameterLong's value.
            stream.write(writer_.BaseStream, (long)Value);
        }

        public override void read(BinaryReader reader_)
        {
            Value = (int)stream.readInt64(reader_.BaseStream);
        }

        public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_)
        {
            // Example: previous 10, current 7 gives delta -3, written packed; readDiff called on
            // the previous value 10 then reads -3 and returns 7.
            int nDelta = Value - ((ParameterInteger)prmPrev_).Value;
            if (0 != nDelta)
                stream.writePackedSigned(writer_.BaseStream, nDelta);
            // A zero delta writes nothing and returns null; any other delta returns prmPrev_.
            return 0 == nDelta ? null : prmPrev_;
        }

        public override Parameter readDiff(BinaryReader reader_)
        {
            return new ParameterInteger { Type = Type, Value = Value + (int)stream.readPackedSigned(reader_.BaseStream) };
        }

        public override Parameter clone()
        {
            return new ParameterInteger { Type = Type, Value = Value };
        }

        public override string ToString()
        {
            return string.Format("Integer: {0}", Value);
        }


        public override bool Equals(object obj)
        {
            var p = obj as ParameterInteger;

            // Only Value is compared; Type is ignored.
            return null != p && p.Value == Value;
        }
    }
}
