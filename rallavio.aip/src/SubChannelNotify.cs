using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace rallavio.aip
{

	/// <summary>
	/// Регистрация/отмена регистрации номера обратного вызова
	/// </summary>
	public class SubChannelNotify : Message
	{
		private const int _ncVersion = 1;

		/// <summary>
		/// Идентификатор канала SMS или PHONE для отслеживания их доступности для подканалов текущего объектового устройства (подканал 0)
		/// </summary>
		public string ChannelID { get; set; }

		/// <summary>
		/// Подканал объектового устройства, ушедший в out-of-service
		/// </summary>
		public int SubChannel { get; set; }

		/// <summary>
		/// Указывает, что ушедший в сервис или вернувшийся из сервиса подканал является резервным
		/// </summary>
		public bool IsBackup { get; set; }

		/// <summary>
		/// Номера для обратного вызова (если подканал является резервным). Может быть пустым
		/// </summary>
		public SortedSet<string> Prefixes { get; private set; } = new SortedSet<string>();

		/// <summary>
		/// ID нового подканала (опционально)
		/// </summary>
		public string BackupID { get; set; }

		/// <summary>
		/// XML-описание режимов мониторинга, в которые должен производить индикацию обслуживающий данный канал VS-контроллер
		/// Ожидаемая структура:
		/// <Monitorings>
		///		<Monitoring number="11234">
		///			<workplaceAutomatPath ref="17778666"/>
		///		</Monitoring>
		/// </Monitorings>
		/// </summary>
		public XElement Monitoring { get; set; }

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, _ncVersion);
						// SubChannel and IsBackup are always present and precede the flags; only
						// the four fields after them are optional.
						rallavio.stream.writePackedSigned(ms, SubChannel);
						rallavio.stream.write(ms, IsBackup);
						// Presence bits: 0x01 ChannelID, 0x02 Prefixes, 0x04 BackupID, 0x08
						// Monitoring. For example, ChannelID and Monitoring alone give 0x09.
						// Prefixes is only assigned by its initializer, so 0x02 is always set and
						// an empty set goes out as count 0.
						ulong flags =
							(ChannelID != null ? 0x01UL : 0x00) |
							(Prefixes != null ? 0x02UL : 0x00) |
							(BackupID != null ? 0x04UL : 0x00) |
							(Monitoring != null ? 0x08UL : 0x00);
						rallavio.stream.writePacked(ms, flags);

						if (ChannelID != null)
							rallavio.stream.write(ms, ChannelID);

						if (Prefixes != null)
						{
							rallavio.stream.writePacked(ms, (ulong)Prefixes.Count);
							// SortedSet enumerates in order, so prefixes always go out sorted.
							foreach (string prefix in Prefixes)
								rallavio.stream.write(ms, prefix);
						}
						if (BackupID != null)
							rallavio.stream.write(ms, BackupID);
						if (Monitoring != null)
							rallavio.stream.write(ms, Monitoring.ToString());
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

						SubChannel = (int)rallavio.stream.readPackedSigned(ms);
						IsBackup = rallavio.stream.readBoolean(ms);
						ulong flags = rallavio.stream.readPacked(ms);

						// ChannelID and Monitoring are reset to null when absent. Prefixes and
						// BackupID are left as they were.
						ChannelID = (flags & 0x01UL) != 0
							? rallavio.stream.readString(ms)
							: null;

						if ((flags & 0x02UL) != 0)
						{
							ulong l = rallavio.stream.readPacked(ms);
							// Prefixes are added into the existing set. Duplicates collapse, and
							// entries already held by a reused instance stay.
							while (l-- != 0)
								Prefixes.Add(rallavio.stream.readString(ms));
						}

						if ((flags & 0x04UL) != 0)
							BackupID = rallavio.stream.readString(ms);

						Monitoring = (flags & 0x08UL) != 0
							? XElement.Parse(rallavio.stream.readString(ms))
							: null;
					}
				}
			}
		}

		public SubChannelNotify()
		{ }

		public SubChannelNotify(MessageID id_) : base(id_)
		{ }
	}



	/// <summary>
	/// Подтверждение приема уведомления SubChannelNotify. Служит для получения будильника и включения режима HardwareWake
	/// </summary>
	public class SubChannelNotifyResp : Message
	{
		private const int _ncVersion = 1;

		/// <summary>
		/// The payload is only the version number; the setter checks it and reads nothing more.
		/// </summary>
		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, _ncVersion);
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
					}
				}
			}
		}

		public SubChannelNotifyResp()
		{ }

		public SubChannelNotifyResp(MessageID id_) : base(id_)
		{ }
	}


}
