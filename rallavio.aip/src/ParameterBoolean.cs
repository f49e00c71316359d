/*
 * Boolean parameter held as a flag. Its table row carries it as 1L or 0L in slot 1, and its stream
 * form is a packed unsigned 1 or 0. Its diff form carries no bytes at all, since a changed boolean
 * can only have flipped.
 */
using System.Diagnostics;
using System.IO;

namespace rallavio.aip
{
    //=============================================================================

    public class ParameterBoolean : Parameter
    {

        public override object[] DataRow
        {
            get { return new object[] { (short)Type, Value ? 1L : 0L, null, null, null, null }; }
            set
            {
                Debug.Assert(value != null);
                Debug.Assert(value.Length >= 2);
                Debug.Assert(value[0] is short);
                Debug.Assert((short)value[0] == (short)Type);

                Debug.Assert(value[1] is long);
                // Any non-zero long reads as true, so 5L and 1L both give true.
                Value = (long)value[1] != 0;
            }
        }

        public bool Value
        {
            get;
            set;
        }

        public override void write(BinaryWriter writer_)
        {
            stream.writePacked(writer_.BaseStream, (uint)(Value ? 1 : 0));
        }

        public override void read(BinaryReader reader_)
        {
            // Only a packed 1 gives true; any other value read, such as 2, gives false.
            Value = (1 == stream.readPacked(reader_.BaseStream));
        }

        public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_)
        {
            // No bytes are written; the result is prmPrev_ when the flags differ and null when
            // they match.
            return Value != (prmPrev_ as ParameterBoolean).Value ? prmPrev_ : null;
        }

        public override Parameter readDiff(BinaryReader reader_)
        {
            // Reads nothing and returns the negated flag, so applying a diff to true yields false.
            return new ParameterBoolean { Value = !Value, Type = Type };
        }

        public override Parameter clone()
        {
            return new ParameterBoolean { Type = Type, Value = Value };
        }

        public override string ToString()
        {
            return string.Format("Boolean: {0}", Value ? 1 : 0);
        }


        public override bool Equals(object obj)
        {
            var p = obj as ParameterBoolean;

            return null != p && p.Value == Value;
        }
    }
}
