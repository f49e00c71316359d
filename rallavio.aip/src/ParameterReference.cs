/*
 * Integer reference parameter whose value sits in slot 5 of the table row rather than slot 1, and
 * which travels in its full form as a packed unsigned number.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace rallavio.aip
{
    //=============================================================================

    public class ParameterReference : Parameter
    {

        public override object[] DataRow
        {
            // Slots 1 to 4 stay null; slot 5 holds the value as an int, not as a long like the
            // other numeric parameters.
            get { return new object[] { (short)Type, null, null, null, null, Value}; }
            set
            {
                Debug.Assert(value != null);
                Debug.Assert(value.Length >= 6);
                Debug.Assert(value[0] is short);
                Debug.Assert((short)value[0] == (short)Type);
                Debug.Assert(value[5] is int);
                // The row must have at least six slots, with a boxed int in slot 5.
                Value = (int)value[5];
            }
        }

        public int Value
        {
            get;
            set;
        }

        public override void write(BinaryWriter writer_)
        {
            // The int is cast to uint before packing; read casts the packed result back to int.
            stream.writePacked(writer_.BaseStream, (uint)Value);
        }

        public override void read(BinaryReader reader_)
        {
            Value = (int)stream.readPacked(reader_.BaseStream);
        }


        public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_)
        {
            throw new NotImplementedException();
        }

        public override Parameter readDiff(BinaryReader reader_)
        {
            throw new NotImplementedException();
        }

        public override Parameter clone()
        {
            // Copies Type and Value into a new instance.
            return new ParameterReference { Type = Type, Value = Value };
        }

        public override string ToString()
        {
            return string.Format("Reference: {0}", Value);
        }


        public override bool Equals(object obj)
        {
            // Equality looks at Value alone; Type is not compared.
            var p = obj as ParameterReference;

            return null != p && p.Value == Value;
        }
    }
}
