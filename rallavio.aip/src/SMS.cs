/*
 * Serializes an SMS as a version, the direction, the phone, the message text, the subchannel and
 * the backup-channel flag, and reads them back in that order. The getter refuses to build a
 * payload without a phone number and a message.
 */
using System.IO;
using System.Linq;

namespace rallavio.aip
{
	/// <summary>
	/// Отправка/получение SMS
	/// </summary>
	public class SMS : Message
	{
		public enum SmsDirection
		{
			Input,
			Output
		}

		private const int _ncVersion = 1;
		public SmsDirection Direction { get; set; } = SmsDirection.Output;

		public string Phone { get; set; }
		public string Message { get; set; }
		public int SubChannel { get; set; }
		public bool NeedBackupChannel { get; set; } = false;

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						// Both checks run before anything is written, so a missing value throws an
						// exception and no partial payload is produced.
						if (Phone == null)
							throw new System.Exception("aip.SMS: не указан номер телефона");
						if (Message == null)
							throw new System.Exception("aip.SMS: не задано собщение для отправки");

						rallavio.stream.writePacked(ms, _ncVersion);
						// The direction travels as one boolean, true for Output and false for
						// Input, which the setter maps back the same way.
						rallavio.stream.write(ms, Direction == SmsDirection.Output);
						rallavio.stream.write(ms, Phone);
						rallavio.stream.write(ms, Message);
						// Signed packing keeps a negative subchannel intact across the round trip.
						rallavio.stream.writePackedSigned(ms, SubChannel);
						rallavio.stream.write(ms, NeedBackupChannel);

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

						Direction = rallavio.stream.readBoolean(ms) ? SmsDirection.Output : SmsDirection.Input;
						Phone = rallavio.stream.readString(ms);
						Message = rallavio.stream.readString(ms);
						SubChannel = (int)rallavio.stream.readPackedSigned(ms);
						NeedBackupChannel = rallavio.stream.readBoolean(ms);
					}
				}
			}
		}

		public SMS()
		{ }

		public SMS(MessageID id_) : base(id_)
		{ }
	}


}
