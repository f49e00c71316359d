/*
 * Serializes the status of a received signal as a history ID, the device, object and DPU IDs, a
 * status ID, local and remote status times, an optional comment, a reference table type and record
 * ID, and an optional case ID. The payload starts directly with the history ID and carries no
 * version number, so a reader cannot detect a layout change. Each optional value is preceded by a
 * boolean saying whether it follows.
 */
using System.IO;
using System.Linq;

using rallavio;

namespace rallavio.aip
{
	/// <summary>
	/// Обновление статуса (состояния) сигнала, полученных в сообщении о сигналах ASC2|IP
	/// </summary>
	public class SignalReceivedStatus : Message
	{
		public long HistoryId { get; set; }
		public int DeviceId { get; set; }
		public int ObjectID { get; set; }

		public int DpuId { get; set; }
		public int StatusId { get; set; }
		public System.DateTime TimeStatus { get; set; }
		public System.DateTime RemoteTimeStatus { get; set; }
		public string Comment { get; set; }

		public RefTableType TableTypeId { get; set; }
		public long RecId { get; set; }

		public long? CaseID { get; set; }

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, (ulong)HistoryId);

						rallavio.stream.writePacked(ms, (ulong)DeviceId);
						rallavio.stream.writePacked(ms, (ulong)ObjectID);
						rallavio.stream.writePacked(ms, (ulong)DpuId);
						rallavio.stream.writePacked(ms, (ulong)StatusId);
						rallavio.stream.write(ms, TimeStatus);
						rallavio.stream.write(ms, RemoteTimeStatus);

						// This presence marker tells the setter whether a string follows.
						rallavio.stream.write(ms, Comment != null);
						if (Comment != null)
							rallavio.stream.write(ms, Comment);

						// The table type is sent as one byte, so its value must fit in 0 to 255.
						ms.WriteByte((byte)TableTypeId);
						// RecId and CaseID use signed packing, while the IDs above use unsigned
						// packing.
						rallavio.stream.writePackedSigned(ms, RecId);

						rallavio.stream.write(ms, CaseID.HasValue);

						if (CaseID.HasValue)
							rallavio.stream.writePackedSigned(ms, CaseID.Value);
					}

					return ms.ToArray();
				}
			}

			set
			{
				using (MemoryStream ms = new MemoryStream(value))
				{
					using (BinaryReader br = new BinaryReader(ms))
					{
						HistoryId = (long)rallavio.stream.readPacked(ms);

						DeviceId = (int)rallavio.stream.readPacked(ms);
						ObjectID = (int)rallavio.stream.readPacked(ms);

						DpuId = (int)rallavio.stream.readPacked(ms);
						StatusId = (int)rallavio.stream.readPacked(ms);
						TimeStatus = rallavio.stream.readDateTime(ms);
						RemoteTimeStatus = rallavio.stream.readDateTime(ms);

						// When the marker is false, Comment keeps its previous value instead of
						// being cleared, and the same holds for CaseID below.
						if (rallavio.stream.readBoolean(ms))
							Comment = rallavio.stream.readString(ms);

						TableTypeId = (RefTableType)(byte)ms.ReadByte();
						RecId = rallavio.stream.readPackedSigned(ms);

						if (rallavio.stream.readBoolean(ms))
							CaseID = rallavio.stream.readPackedSigned(ms);
					}
				}
			}
		}

		public SignalReceivedStatus()
		{ }

		public SignalReceivedStatus(MessageID id_) : base(id_)
		{ }
	}
}
