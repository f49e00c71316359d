/*
 * Serializes a device mode change to a byte payload and back through the Data property. The getter
 * writes a version, the object and device IDs, the optional signal bytes, the mode and the change
 * time in that fixed order, and the setter reads them back in the same order. Both directions must
 * change together, because nothing in the payload marks where a field ends except that field's own
 * encoding.
 */
using System.IO;

namespace rallavio.aip
{
	/// <summary>
	/// Смена режима работы устройства
	/// </summary>
	public class DeviceModeChange : Message
	{
		/// <summary>
		/// This is the highest payload version the setter accepts; it rejects anything newer but
		/// parses lower numbers with this same layout.
		/// </summary>
		private const int _ncVersion = 1;

		public int ObjectID { get; set; }
		public int DeviceID { get; set; }
		public Signal Signal { get; set; }
		public DeviceMode Mode { get; set; }
		public System.DateTime TimeChanged { get; set; }

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, _ncVersion);

						rallavio.stream.writePacked(ms, (ulong)ObjectID);
						rallavio.stream.writePacked(ms, (ulong)DeviceID);

						// A null Signal is written as an empty byte array, and the setter turns an
						// empty array back into null, so a Signal whose Data is empty also comes
						// back as null.
						rallavio.stream.write(ms, Signal?.Data ?? new byte[0], true);
						rallavio.stream.writePacked(ms, (ulong)Mode);
						rallavio.stream.write(ms, TimeChanged);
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
						int version = (int)rallavio.stream.readPacked(ms);
						if (version > _ncVersion)
							throw new VersionException(version, _ncVersion);

						ObjectID = (int)rallavio.stream.readPacked(ms);
						DeviceID = (int)rallavio.stream.readPacked(ms);
						byte[] info = rallavio.stream.readBytes(ms);
						Signal = info.Length == 0 ? null : new Signal { Data = info };
						Mode = (DeviceMode)rallavio.stream.readPacked(ms);
						TimeChanged = rallavio.stream.readDateTime(ms);
					}
				}
			}
		}

		public DeviceModeChange()
		{ }

		public DeviceModeChange(MessageID id_) : base(id_)
		{ }
	}


}
