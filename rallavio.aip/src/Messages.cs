/*
 * Network messages of the AIP layer, each turned into a byte array by its Data getter and rebuilt
 * from one by its setter. Both directions use the shared stream helpers, mostly packed integers.
 * Getter and setter must read and write fields in the same order. Versioned messages write
 * _ncVersion first and reject data with a higher version through VersionException, while older
 * versions are accepted. CasesRequest carries no payload. DataPacket has no version number and
 * marks its optional fields with a bit mask.
 */
using System;
using System.IO;

namespace rallavio.aip
{
    //=============================================================================
    /// <summary>
    /// Фильтр расследований
    /// </summary>
    public class CaseFilter : Message
    {
        /// <summary>
        /// A set bit means the optional field is present in the data. DeviceLevel instead marks
        /// that the id slot holds DeviceID rather than KitID.
        /// </summary>
        [Flags]
        private enum Flags
        {
            FilterID = 1,
            CancelReason = 2,
            UserID = 4,
            Remark = 8,
            DeviceLevel = 16,
            CaseID = 32
        }
        private const int _ncVersion = 1;        //версия релиза

        public long? FilterID { get; set; }             //ID фильтра
        public int KitID { get; set; }                  //ИД комплекса
        public int? DeviceID { get; set; }              //ИД устройства
        public DateTime TimeSet { get; set; }           //метка времени установки
        public DateTime TimeCancel { get; set; }        //метка времени снятия
        public CaseFilterCancelReason? CancelReason { get; set; }   //причина снятия фильтра
        public int? UserID { get; set; }                //UserID процесса приема-передачи
        public long? CaseID { get; set; }               //ID расследования
        public string Remark { get; set; }              //примечнаие в АСУ

        /// <summary>
        /// данные записи для отправки по сети
        /// </summary>
        public override byte[] Data
        {
            get
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    //версия
                    stream.writePacked(ms, _ncVersion);

                    //поля опционального массива
                    Flags mask = (FilterID.HasValue ? Flags.FilterID : 0) |
                                    (CancelReason.HasValue ? Flags.CancelReason : 0) |
                                    (UserID.HasValue ? Flags.UserID : 0) |
                                    (!string.IsNullOrWhiteSpace(Remark) ? Flags.Remark : 0) |
                                    (DeviceID.HasValue ? Flags.DeviceLevel : 0) |
                                    (CaseID.HasValue ? Flags.CaseID : 0);

                    //сохранение данных
                    stream.writePacked(ms, (uint)mask);
                    // Only one id is sent. Example: KitID 5 and DeviceID 12 set the DeviceLevel
                    // bit and write 12. Reading that back gives DeviceID 12 and KitID 0.
                    stream.writePacked(ms, (ulong)(DeviceID ?? KitID));
                    stream.write(ms, TimeSet);
                    stream.write(ms, TimeCancel);
                    // Optional fields follow in a fixed order, each written only when its bit is
                    // set. The setter reads them in the same order.
                    if (mask.HasFlag(Flags.FilterID)) stream.writePacked(ms, (ulong)FilterID);
                    if (mask.HasFlag(Flags.CancelReason)) stream.writePacked(ms, (uint)CancelReason);
                    if (mask.HasFlag(Flags.UserID)) stream.writePacked(ms, (ulong)UserID);
                    // A Remark that is null, empty or only whitespace gets no bit, so it reads
                    // back as null.
                    if (mask.HasFlag(Flags.Remark)) stream.write(ms, Remark);
                    if (mask.HasFlag(Flags.CaseID))stream.writePacked(ms, (ulong)CaseID);
                    return ms.ToArray();
                }
            }
            set
            {
                using (MemoryStream ms = new MemoryStream(value))
                {
                    //проверка версии
                    var ver = (int)stream.readPacked(ms);
                    // The version is checked before any property is assigned, so a rejected buffer
                    // leaves the object unchanged.
                    if (ver > _ncVersion)
                        throw new VersionException(ver, _ncVersion);

                    //загрузка данных
                    Flags mask = (Flags)(int)stream.readPacked(ms);
                    // This reads the slot written as DeviceID ?? KitID. DeviceLevel routes it to
                    // DeviceID and sets KitID to 0; otherwise it goes to KitID and DeviceID
                    // becomes null.
                    KitID = mask.HasFlag(Flags.DeviceLevel) ? 0 : (int)stream.readPacked(ms);
                    DeviceID = mask.HasFlag(Flags.DeviceLevel) ? (int?)stream.readPacked(ms) : null;
                    TimeSet = stream.readDateTime(ms);
                    TimeCancel = stream.readDateTime(ms);
                    FilterID = mask.HasFlag(Flags.FilterID) ? (long)stream.readPacked(ms) : (long?)null;
                    CancelReason = mask.HasFlag(Flags.CancelReason) ? (CaseFilterCancelReason)(int)stream.readPacked(ms) : (CaseFilterCancelReason?)null;
                    UserID = mask.HasFlag(Flags.UserID) ? (int)stream.readPacked(ms) : (int?)null;
                    Remark = mask.HasFlag(Flags.Remark) ? stream.readString(ms) : null;
                    CaseID = mask.HasFlag(Flags.CaseID) ? (long?)stream.readPacked(ms) : null;
                }
            }
        }

        /// <summary>
        /// Both times are compared with UtcNow. Example: set at 10:00, cancel time 12:00, checked
        /// at 11:00 with no CancelReason, gives true. Any CancelReason makes the filter inactive.
        /// </summary>
        public bool IsActive { get { return !CancelReason.HasValue && TimeCancel > DateTime.UtcNow && TimeSet < DateTime.UtcNow; } }

        public CaseFilter()
        {
        }

        public CaseFilter(MessageID id_) : base(id_)
        {
        }

        public CaseFilter(CaseFilter filter_)
        {
            // The copy is made by a round trip through Data, so it carries exactly what the getter
            // writes, including the single shared id slot.
            Data = filter_.Data;
        }
    }

    //=============================================================================
    /// <summary>
    /// Запрос расследований в зоне покрытия pc
    /// </summary>
    public class CasesRequest : Message
    {
        /// <summary>
        /// There is no payload: the getter returns a zero-length array, and the setter reads
        /// nothing, so it accepts any bytes.
        /// </summary>
        public override byte[] Data
        {
            set
            {
                using (var ms = new MemoryStream(value))
                using (var rd = new BinaryReader(ms))
                {
                }
            }

            get
            {
                using (var ms = new MemoryStream())
                using (var wr = new BinaryWriter(ms))
                {
                    return ms.ToArray();
                }
            }
        }

        public CasesRequest()
        {
        }

        public CasesRequest(MessageID id_)
            : base(id_)
        {
        }
    }


    //=============================================================================
    /// <summary>
    /// Информация о состоянии команды для исполлнительного устройтсва
    /// </summary>
    public class CommandStatus : Message
    {
        //ID команды (в смысле сервера)
        public long CommandId;
        //старый ID устройства; предназначен для отправки команд на ИУ, не поддерживающие SignalID
        public int DeviceID;

        private const int _ncVersion = 1;

        /// <summary>
        /// состояни защиты
        /// </summary>
        public RefSendStatus Status { get; set; }

        /// <summary>
        /// Время изменения состояния
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Текст ошибки в случае отказа от защиты (краткое описание)
        /// </summary>
        public string Error { get; set; }

        public override byte[] Data
        {
            get
            {
                using (var ms = new MemoryStream())
                using (var ws = new BinaryWriter(ms))
                {
                    // Field order is version, CommandId, DeviceID, one status byte, Time, then
                    // Error. The setter below follows the same order.
                    stream.writePacked(ms, _ncVersion);

                    // Casting signed values to ulong and back with an unchecked cast keeps their
                    // bits, so negative ids survive the round trip.
                    stream.writePacked(ms, (ulong)CommandId);
                    stream.writePacked(ms, (ulong)DeviceID);

                    // Status takes exactly one raw byte, not a packed value, so the setter reads
                    // it with ReadByte at the same position.
                    ms.WriteByte((byte)Status);

                    stream.write(ms, Time);

                    // A null Error is written as an empty string, and the setter turns an empty
                    // string back into null, so null and empty cannot be told apart.
                    stream.write(ms, Error ?? "");

                    return ms.ToArray();
                }
            }

            set
            {
                using (var ms = new MemoryStream(value))
                using (var rd = new BinaryReader(ms))
                {
                    int ver = (int)stream.readPacked(ms);
                    if (ver > _ncVersion)
                        throw new VersionException(ver, _ncVersion);

                    CommandId = (long)stream.readPacked(ms);
                    DeviceID = (int)stream.readPacked(ms);

                    // If the buffer ends here, ReadByte returns -1, which the byte cast turns into
                    // 255.
                    Status = (RefSendStatus)(byte)ms.ReadByte();

                    Time = stream.readDateTime(ms);

                    Error = stream.readString(ms);
                    if (Error.Length == 0)
                        Error = null;
                }
            }
        }

        public CommandStatus()
        {
        }

        public CommandStatus(MessageID id_)
            : base(id_)
        {
        }

        /// <summary>
        /// Copies CommandId, DeviceID, Status and Error field by field, without going through Data.
        /// </summary>
        public CommandStatus(CommandStatus status_)
        {
            CommandId = status_.CommandId;
            DeviceID = status_.DeviceID;
            Status = status_.Status;
            Error = status_.Error;
        }
    }

    //===============================================================
    public class DataPacket : Message
    {

        byte[] _arbtRawData;

        public string RemoteAddress { get; set; }
        public byte[] RawData
        {
            get { return _arbtRawData; }
            set
            {
                // Assigning null, or the array already held, leaves the field as it is, so null
                // cannot clear RawData.
                if (null != value && value != _arbtRawData)
                    _arbtRawData = value;
            }
        }

        public override byte[] Data
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    // Bit 1 marks RemoteAddress and bit 2 marks RawData. Example: an address with
                    // no raw data gives flags 1 and writes only the address string.
                    var flags = (RemoteAddress != null ? 1 : 0) | (RawData != null ? 2 : 0);

                    stream.writePacked(ms, (ulong)flags);
                    if (RemoteAddress != null)
                        stream.write(ms, RemoteAddress);

                    if (RawData != null)
                        stream.write(ms, RawData, true);

                    return ms.ToArray();
                }
            }
            set
            {
                using (MemoryStream ms = new MemoryStream(value))
                {
                    var flags = stream.readPacked(ms);
                    // A field whose bit is clear is not assigned, so deserializing into an
                    // existing object keeps its earlier value.
                    if (0 != (flags & 1))
                        RemoteAddress = stream.readString(ms);

                    if (0 != (flags & 2))
                        RawData = stream.readBytes(ms);
                }
            }
        }

        public DataPacket()
        {
        }

        public DataPacket(MessageID id_)
            : base(id_)
        {
        }

    }

    //=============================================================================
    /// <summary>
    /// Сообщение генератору связи об изменении режима работы устройства
    /// </summary>
    public class DeviceModeCommand : Message
    {
        private const int _ncVersion = 1;

        public int DeviceID { get; set; }
        public DeviceMode Mode { get; set; }

        public override byte[] Data
        {
            get
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.writePacked(ms, _ncVersion);
                    stream.writePacked(ms, (ulong)DeviceID);
                    // The short cast before ulong matches the short cast in the setter, so
                    // negative modes round-trip.
                    stream.writePacked(ms, (ulong)(short)Mode);
                    // MemoryStream.ToArray still returns the contents after Close.
                    ms.Close();
                    return ms.ToArray();
                }
            }
            set
            {
                using (MemoryStream ms = new MemoryStream(value))
                {
                    // Data from a newer version throws VersionException before DeviceID or Mode is
                    // read.
                    int ver = (int)stream.readPacked(ms);
                    if (ver > _ncVersion)
                        throw new VersionException(ver, _ncVersion);

                    DeviceID = (int)stream.readPacked(ms);
                    Mode = (DeviceMode)(short)stream.readPacked(ms);
                }
            }
        }

        public DeviceModeCommand()
        {
        }

        public DeviceModeCommand(MessageID id_)
            : base(id_)
        {
        }
    }
}
