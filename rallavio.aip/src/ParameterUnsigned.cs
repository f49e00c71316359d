/*
 * Holds one int under a ParameterType, stored in the bigint column of the parameter table and
 * written to streams as a packed number, with signed deltas against a previous value.
 */
using rallavio;
using System;
using System.IO;
using System.Diagnostics;
using System.Device.Location;
using System.Data;

namespace rallavio.aip
{
	/// <summary>
	/// Implementation of unsigned parameter
	/// </summary>
	public class ParameterUnsigned : Parameter {

		public int Value { get; set; }

		public override object[] DataRow {
			get {
				return new object[] {
					(short)Type, 
					Value, 
					null, 
					null, 
					null, 
					null
				};
			}
			set {
				Debug.Assert(value != null);
				Debug.Assert(value.Length >= 2);
				Debug.Assert(value[0] is short);
				Debug.Assert((short)value[0] == (int)Type);
				Debug.Assert(value[1] is long);
				Value = (int)((long)value[1]);
			}
		}

		public override void write(BinaryWriter writer_)
		{
			stream.writePacked(writer_.BaseStream, (ulong)Value);
		}

		public override void read(BinaryReader reader_)
		{
			Value = (int)stream.readPacked(reader_.BaseStream);
		}

		public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_) {

			// When the value is unchanged nothing is written and null is returned; e.g. 10 after 7
			// writes +3.
			int iDiff = Value - ((ParameterUnsigned)prmPrev_).Value;
			if (iDiff != 0)
				stream.writePackedSigned(writer_.BaseStream, (long)iDiff);
			return iDiff != 0 ? prmPrev_ : null;
		}

		public override Parameter clone() {
			return new ParameterUnsigned {
				Type = this.Type,
				Value = this.Value,
			};
		}

		public override string ToString() {
			return string.Format ("Unsigned: {0}", Value);
		}

		/// <summary>
		/// Only Value is compared, so parameters of different types with equal values are equal.
		/// </summary>
		public override bool Equals(object obj) {
			ParameterUnsigned pd = obj as ParameterUnsigned;
			return (pd != null) && (pd.Value == this.Value);
		}

		/// <summary>
		/// Called on the previous value: a previous value of 7 plus a read delta of 3 gives a new
		/// parameter holding 10 with the same Type.
		/// </summary>
		public override Parameter readDiff(BinaryReader reader_) {
			return new ParameterUnsigned { 
				Type = this.Type, 
				Value = this.Value + (int)stream.readPackedSigned(reader_.BaseStream)
			};
		}

	}
}
