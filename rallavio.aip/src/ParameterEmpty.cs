/*
 * Parameter that carries only its type: it has no value, writes and reads no bytes, never produces
 * a diff and compares equal to any other ParameterEmpty.
 */
using System.Diagnostics;
using System.IO;

namespace rallavio.aip
{
    //=============================================================================

    public class ParameterEmpty : Parameter
    {

        public override object[] DataRow
        {
            // Only slot 0, the type as short, is filled; the setter just asserts that an incoming
            // row matches this type.
            get { return new object[] { (short)Type, null, null, null, null, null}; }
            set
            {
                Debug.Assert(value != null);
                Debug.Assert(value.Length >= 2);
                Debug.Assert(value[0] is short);
                Debug.Assert((short)value[0] == (short)Type);
            }
        }

        public override void write(BinaryWriter writer_)
        {
        }

        public override void read(BinaryReader reader_)
        {
        }

        public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_)
        {
            // Returns null with nothing written, since an empty parameter has nothing that could
            // differ from its predecessor.
            return null;
        }

        public override Parameter readDiff(BinaryReader reader_)
        {
            return new ParameterEmpty { Type = Type };
        }

        public override Parameter clone()
        {
            return new ParameterEmpty { Type = Type };
        }

        public override string ToString()
        {
            return "Empty";
        }


        public override bool Equals(object obj)
        {
            var p = obj as ParameterEmpty;

            // Type is not compared, so any two ParameterEmpty objects are equal.
            return null != p;
        }
    }
}
