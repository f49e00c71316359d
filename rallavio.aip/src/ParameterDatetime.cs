/*
 * Holds one timestamp and serializes it three ways: as a table row with the time in slot 4, as a
 * packed millisecond count since 2000-01-01 UTC, and as a compact delta. writeDiff encodes the
 * difference from the decoder's last reconstructed time and returns that reconstruction, which the
 * caller passes as prmPrevErr_ next time so rounding does not build up. readDiff must be called on
 * the previous decoded instance, and the delta is added to its Value.
 */
using rallavio;
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Data;

namespace rallavio.aip {
	/// <summary>
	/// Implementation of Datetime parameter
	/// </summary>
	public class ParameterDatetime : Parameter {

		public DateTime Value { get; set; }

		/// <summary>
		/// Slot order follows the columns built in makeParametersTable, and only the datetime slot
		/// is filled.
		/// </summary>
		public override object[] DataRow {
			get {
				return new object[] {
					(short)Type, 
					null, 
					null, 
					null, 
					Value, 
					null
				};
			}
			set {
				Debug.Assert(value != null);
				Debug.Assert(value.Length >= 5);
				Debug.Assert(value[0] is short);
				Debug.Assert((short)value[0] == (int)Type);
				Debug.Assert(value[4] is DateTime);
				Value = (DateTime)value[4];
			}
		}

		// normalize timestamps for diff compression
        private static readonly DateTime _dtcZero = new DateTime (2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      
		public override void write(BinaryWriter writer_)
		{
			// Times are stored as milliseconds since 2000-01-01 UTC, and earlier times clamp to 0.
			// The Kind of Value is not adjusted before subtracting.
			stream.writePacked (writer_.BaseStream, (ulong)Math.Max(0, (Value - _dtcZero).TotalMilliseconds));
		}

		/// <summary>
		/// Inverse of write; the result has Kind Utc because it is built from the UTC epoch.
		/// </summary>
		public override void read(BinaryReader reader_)
		{
			Value = _dtcZero.AddMilliseconds((double)stream.readPacked(reader_.BaseStream));
		}

		public override Parameter writeDiff(BinaryWriter writer_, Parameter prmPrev_, Parameter prmPrevErr_) {
			ParameterDatetime prmDiff = null;

			long msDelta = (long)(Value - ((ParameterDatetime)prmPrev_).Value).TotalMilliseconds;

			// When the time is unchanged against prmPrev_, no bytes are written and null is
			// returned.
			if (msDelta != 0)
				{

					// calculate prediction error
					msDelta = (long)(Value - ((ParameterDatetime)prmPrevErr_).Value).TotalMilliseconds;

					// create neww datetime and return diff
					prmDiff = new ParameterDatetime { Type = this.Type };

					// compress delta
					bool bMultiple1000 = ((msDelta % 1000) == 0 || (Math.Abs(msDelta) > 1000000));
					// Header bit 0x80 means whole seconds, 0x40 a negative delta, bits 0x30 the
					// count of extra bytes (0-3) and the low nibble the top bits of the magnitude,
					// so at most 28 bits fit. Deltas over 1,000,000 ms are truncated to seconds.
					// Example: 2500 ms gives head 0x19 and one byte 0xC4, and 3000 ms gives head
					// 0x83 alone.
					uint uiHead = (uint)((bMultiple1000 ? 0x80 : 0) | (msDelta < 0 ? 0x40 : 0));

					uint uiAbsDelta = (uint)(Math.Abs(msDelta) / (bMultiple1000 ? 1000 : 1));

					// write number and existance of sign
					uiHead |= uiAbsDelta < 0x10 ? 0x00 | (uiAbsDelta & 0x0F) :
							uiAbsDelta < 0x1000 ? 0x10 | (uiAbsDelta >> 8 & 0x0F) :
							uiAbsDelta < 0x100000 ? 0x20 | (uiAbsDelta >> 16 & 0x0F) :
							0x30 | (uiAbsDelta >> 24 & 0x0F);

					writer_.Write((byte)uiHead);

					// store rest of number
					uint uiDecoded = (uiHead & 0x0F);

					// Extra bytes are written high byte first, which is the order readDiff reads
					// them in.
					switch (uiHead & 0x30)
					{
						case 0x10:
							writer_.Write((byte)(uiAbsDelta & 0xFF));
							uiDecoded = (uiDecoded << 8) | (uiAbsDelta & 0xFF);
							break;

						case 0x20:
							writer_.Write((byte)((uiAbsDelta >> 8) & 0xFF));
							writer_.Write((byte)(uiAbsDelta & 0xFF));
							uiDecoded = (uiDecoded << 16) | (uiAbsDelta & 0xFF00) | (uiAbsDelta & 0xFF);
							break;

						case 0x30:
							writer_.Write((byte)((uiAbsDelta >> 16) & 0xFF));
							writer_.Write((byte)((uiAbsDelta >> 8) & 0xFF));
							writer_.Write((byte)(uiAbsDelta & 0xFF));
							uiDecoded = (uiDecoded << 24) | (uiAbsDelta & 0xFF0000) | (uiAbsDelta & 0xFF00) | (uiAbsDelta & 0xFF);
							break;
					}

					// calc back
					int iDeltaMs = (int)uiAbsDelta * ((uiHead & 0x40) == 0 ? 1 : -1) * ((uiHead & 0x80) == 0 ? 1 : 1000);

					// add BACK rounded delta to the decoder's previous gps time
					prmDiff.Value = ((ParameterDatetime)prmPrevErr_).Value.AddMilliseconds(iDeltaMs);
				}


			// The returned value is what readDiff rebuilds, including any loss from second
			// rounding.
			return prmDiff;
		}

		public override Parameter readDiff(BinaryReader reader_) {

			uint uiHead = reader_.ReadByte();
			uint uiDecoded = (uiHead & 0x0F);

			switch (uiHead & 0x30)
			{
				case 0x10:
					uiDecoded = (uiDecoded << 8) | reader_.ReadByte();
					break;

				case 0x20:
					uiDecoded = (uiDecoded << 16) | (uint)(reader_.ReadByte() << 8) | reader_.ReadByte();
					break;

				case 0x30:
					uiDecoded = (uiDecoded << 24) | (uint)(reader_.ReadByte() << 16) | (uint)(reader_.ReadByte() << 8) | reader_.ReadByte();
					break;
			}

			// calculate final encoded delta back and add to previous time
			int iDeltaMs = (int)uiDecoded * ((uiHead & 0x40) == 0 ? 1 : -1) * ((uiHead & 0x80) == 0 ? 1 : 1000);
			
			return new ParameterDatetime { 
				Type = this.Type, 
				Value = Value.AddMilliseconds(iDeltaMs)
			};
		}

		public override Parameter clone() {
			return new ParameterDatetime {
				Type = this.Type,
				Value = this.Value
			};
		}

		public override string ToString() {
			return string.Format ("Datetime: {0}", Value);
		}

		/// <summary>
		/// Only Value is compared, and Type plays no part.
		/// </summary>
		public override bool Equals(object obj) {
			ParameterDatetime pd = obj as ParameterDatetime;
			return (pd != null) && pd.Value.Equals(Value);
		}
	}
}
