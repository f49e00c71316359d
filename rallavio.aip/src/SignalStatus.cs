/*
 * Serializes a signal status update as a version, a flags byte, the DPU and object IDs, the status
 * time, the status and table type as single bytes, and a record ID. The setter reads them back in
 * the same order. The copy constructor copies the six payload fields from another instance.
 */
using System.IO;
using System.Linq;

namespace rallavio.aip
{
	/// <summary>
	/// Обновление статуса (состояния) сигнала ASC2|IP
	/// </summary>
	public partial class SignalStatus : Message
	{
		private const int _ncVersion = 1;

		public int DpuId { get; set; }
		public int ObjectID { get; set; }
		public System.DateTime TimeStatus { get; set; }
		public RefSendStatus StatusId { get; set; }

		public RefTableType TableTypeId { get; set; }
		public long RecId { get; set; }

		// Content flags; none is defined yet, so the byte is always 0.
		[System.Flags]
		private enum Flags : byte
		{
		}

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, _ncVersion);
						Flags flags = 0;
						ms.WriteByte((byte)flags);

						// Both IDs use signed packing here, and the setter reads them back the
						// same way.
						rallavio.stream.writePackedSigned(ms, DpuId);
						rallavio.stream.writePackedSigned(ms, ObjectID);
						rallavio.stream.write(ms, TimeStatus);
						// StatusId and TableTypeId are one byte each, so their values must fit in
						// 0 to 255.
						ms.WriteByte((byte)StatusId);

						ms.WriteByte((byte)TableTypeId);
						rallavio.stream.writePackedSigned(ms, RecId);
						ms.Close();
						return ms.ToArray();
					}
				}
			}

			set
			{
				using (MemoryStream ms = new MemoryStream(value))
				{
					using (BinaryReader br = new BinaryReader(ms))
					{
						int version = (int)rallavio.stream.readPacked(ms);
						if (version > _ncVersion)
							throw new VersionException(version, _ncVersion);

						// The flags byte is read to keep the stream position in step with the
						// writer, even though no bits are defined.
						Flags flags = (Flags)ms.ReadByte();

						DpuId = (int)rallavio.stream.readPackedSigned(ms);
						ObjectID = (int)rallavio.stream.readPackedSigned(ms);
						TimeStatus = rallavio.stream.readDateTime(ms);
						StatusId = (RefSendStatus)(byte)ms.ReadByte();
						TableTypeId = (RefTableType)(byte)ms.ReadByte();
						RecId = rallavio.stream.readPackedSigned(ms);
					}
				}
			}
		}

		public SignalStatus()
		{ }

		public SignalStatus(MessageID id_) : base(id_)
		{ }

		/// <summary>
		/// Copies only the payload fields; the base Message part comes from the default
		/// constructor.
		/// </summary>
		public SignalStatus(SignalStatus info_)
		{
			DpuId = info_.DpuId;
			ObjectID = info_.ObjectID;
			TimeStatus = info_.TimeStatus;
			StatusId = info_.StatusId;
			TableTypeId = info_.TableTypeId;
			RecId = info_.RecId;
		}
	}
}
