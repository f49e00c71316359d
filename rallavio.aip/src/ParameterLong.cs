/*
 * 64-bit integer parameter. The full value is written with stream.write and read back with
 * readInt64, and a diff is the packed signed difference from a previous ParameterLong.
 */
using System.Diagnostics;
using System.IO;

namespace rallavio.aip
{
    //=============================================================================

    public class ParameterLong : Parameter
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
                // Slot 1 must hold a boxed long; it is unboxed as is.
                Value = (long)value[1];
            }
        }

        public long Value
        {
            get;
            set;
        }

        public override void write(BinaryWriter writer_)
        {
            stream.write(writer_.BaseStream, Value);
        }

        public override void read(BinaryReader reader_)
        {
            Value = stream.readInt64(reader_.BaseStream);
        }

        public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_)
        {
            // prmPrev_ must be a ParameterLong, or the cast throws InvalidCastException.
            long nDelta = Value - ((ParameterLong)prmPrev_).Value;
            if (0 != nDelta)
                stream.writePackedSigned(writer_.BaseStream, nDelta);
            // Example: previous 1000 and current 1000 write nothing and return null; current 1250
            // writes +250 and returns prmPrev_.
            return 0 == nDelta ? null : prmPrev_;
        }

        public override Parameter readDiff(BinaryReader reader_)
        {
            // Adds the read delta to this instance, which must hold the previous value, and
            // returns a new object, leaving this one unchanged.
            return new ParameterLong { Type = Type, Value = Value + stream.readPackedSigned(reader_.BaseStream) };
        }

        public override Parameter clone()
        {
            return new ParameterLong { Type = Type, Value = Value };
        }

        public override string ToString()
        {
            return string.Format("Long: {0}", Value);
        }


        public override bool Equals(object obj)
        {
            var p = obj as ParameterLong;

            // Compares Value only, so a ParameterInteger holding the same number is not equal.
            return null != p && p.Value == Value;
        }
    }
}
