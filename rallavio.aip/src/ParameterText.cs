/*
 * Holds one optional text value as a parameter. DataRow exposes it as the type code in slot 0 and
 * the text in slot 2. write and read move it through a binary stream as a packed length followed
 * by UTF-8 bytes, and diff encoding is not supported.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace rallavio.aip
{
    // Parameter containinga a text
    public class ParameterText : Parameter
    {
        private static readonly UTF8Encoding _utf8 = new UTF8Encoding();

        public string Value
        {
            get; set;
        }

        public override object[] DataRow
        {
            get
            {
                // Slots 1 and 3 to 5 stay null; only the type code and the text are filled.
                return new object[] {
                    (short)Type,
                    null,
                    Value,
                    null,
                    null,
                    null };
            }
            
            set
            {
                // These checks run only in debug builds. In release builds only slot 2 is used,
                // and the cast throws if it holds something other than a string or null.
                Debug.Assert(value != null);
                Debug.Assert(value.Length >= 3);
                Debug.Assert(value[0] is short);
                Debug.Assert((short)(value[0]) == (short)Type);
                Debug.Assert(value[2] is string);

                Value = (string)value[2];
            }
        }

        public override void write(BinaryWriter writer_)
        {
            byte[] rgData = object.ReferenceEquals(Value, null) ? null : _utf8.GetBytes(Value);

            // The prefix is the byte count plus one so that 0 can mark a null Value: "ab" gives
            // prefix 3, and an empty string gives prefix 1 with no bytes after it.
            stream.writePacked(writer_.BaseStream, rgData == null ? 0 : (ulong)rgData.Length + 1);
            if (rgData != null)
                writer_.Write(rgData);
        }

        public override void read(BinaryReader reader_)
        {
            int ncBytes = (int)stream.readPacked(reader_.BaseStream);

            // Reverses write: prefix 0 yields null, otherwise prefix minus one bytes are read and
            // decoded.
            byte[] rgData = (ncBytes == 0) ? null : reader_.ReadBytes(ncBytes - 1);

            Value = (rgData == null) ? null : _utf8.GetString(rgData);
        }

        public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmErr_)
        {
            throw new NotSupportedException();
        }

        public override Parameter readDiff(BinaryReader reader_)
        {
            throw new NotSupportedException();
        }

        public override Parameter clone()
        {
            return new ParameterText()
            {
                Type = this.Type,
                Value = this.Value
            };
        }

        public override string ToString()
        {
            return string.Format("Text: {0}", Value);
        }

        public override bool Equals(object obj)
        {
            // Only Value is compared; Type is ignored.
            ParameterText ps = obj as ParameterText;

            return ps != null && ps.Value == Value;
        }
    }
}
