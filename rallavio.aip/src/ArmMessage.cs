/*
 * Defines the numeric code sets for signals, cases, devices, phone calls, filters and reference
 * tables as plain enums, with no methods or shared state. Most members carry a
 * System.ComponentModel Description attribute holding a display label, which reflection can read,
 * while the number itself is what gets stored or exchanged. ParameterType differs: each member
 * carries a Parameter attribute naming a parameter class instead of a label. Several enums are
 * byte-backed and one is a flags set, which limits the values they can hold.
 */
using System.ComponentModel;

namespace rallavio.aip
{
  /// <summary>
  /// The numeric values of these enums are exchanged codes, so members must keep their numbers.
  /// Gaps, such as 3 and 5 here, are part of the coding.
  /// </summary>
  public enum CaseFilterCancelReason
  {
    [Description("по окончанию периода")]
    Expired = 3,

    [Description("вручную")]
    Manual = 5
  }

  /// <summary>
  /// No member is 0, so default(CaseOperation) is an unnamed value. These numbers also differ from
  /// the LogOperation codes for the same actions (Open is 1 here, CaseOpen is 12 there, and
  /// Postpone is 4 against CasePostpone 9), so converting between the two takes an explicit
  /// mapping, not a cast.
  /// </summary>
  public enum CaseOperation
  {
    Open    = 1,
    Stop    = 2,
    Close   = 3,
    Postpone= 4,
    Resume  = 5
  }

  /// <summary>
  /// Alarm is 1 and there is no 0 member, so an unset CaseType reads as an unnamed value rather
  /// than Alarm. EventType below follows the same rule.
  /// </summary>
  public enum CaseType
  {
    [Description("Тревога")]
    Alarm = 1
  }

  /// <summary>
  /// Numbering starts at 1, so there is no member for 0.
  /// </summary>
  public enum DataSource
  {
    [Description("МДК")]
    MDK = 0x00000001,

    [Description("Аркан2")]
    ARKAN2 = 0x00000002,

    [Description("Аркан3")]
    ARKAN3 = 0x00000003,

    [Description("Magic")]
    MAGIC = 0x00000004,

    [Description("SMS")]
    SMS = 0x00000005,

    [Description("GPRS")]
    GPRS = 0x00000006,

    [Description("LAN")]
    LAN = 0x00000007,

    [Description("сгенерирован системой")]
    GEN = 0x00000008,

    [Description("эмулятор")]
    SIM = 0x00000009,
  }

  /// <summary>
  /// Off is 0, so default(DeviceActivity) and any unset field read as Off rather than Unknown.
  /// </summary>
  public enum DeviceActivity
  {
    [Description("Выключен")]
    Off = 0x00000000,

    [Description("Включен")]
    Active = 0x00000001,

    [Description("Тестирование")]
    Test = 0x00000002,

    [Description("Первичное тестирование")]
    FirstTest = 0x00000003,

    /// <summary>
    /// Unknown is 0x65 (101), set apart from the working states 0-3.
    /// </summary>
    [Description("Неизвестно")]
    Unknown = 0x00000065,
  }

  /// <summary>
  /// Numbering starts at 0 here, unlike DataSource, so default(DeviceType) is APU301. An unset
  /// field therefore looks like a real device type rather than an invalid one.
  /// </summary>
  public enum DeviceType
  {
    [Description("АПУ 3.01")]
    APU301 = 0x00000000,

    [Description("АПУ 3.07")]
    APU307 = 0x00000001,

    [Description("Control GPRS")]
    ControlGPRS = 0x00000002,

    [Description("RITM")]
    RITM = 0x00000003
  }

  public enum EventType
  {
    Alarm = 0x00000001,
  }

  /// <summary>
  /// Timeout is 0, so it is also the default value of this type.
  /// </summary>
  public enum FailureReason
  {
    Timeout = 0,
    /// <summary>
    /// NoRoute and Declined take implicit values 1 and 2. Inserting a member above them, or
    /// reordering them, would change their exchanged numbers.
    /// </summary>
    NoRoute,
    Declined
  }

  /// <summary>
  /// The codes are not consecutive: 13 is skipped and the case-operation codes start at 9.
  /// </summary>
  public enum LogOperation
  {
    CasePostpone = 9,
    CaseResume = 10,
    CaseStop = 11,
    CaseOpen = 12,
    CaseClose = 14
  }

  /// <summary>
  /// Each code's attribute names the parameter class that carries its value, so a new code needs
  /// both a number and a class. The codes run without gaps from 0x01 to 0x28. Speed is written as
  /// 03, which equals 0x03.
  /// </summary>
  public enum ParameterType
  {
    /// <summary>
    /// For example, code 0x01 pairs TimeLocation with ParameterDatetime. So does 0x12 TimeDevice,
    /// so several codes can share one parameter class.
    /// </summary>
    [Parameter(typeof(ParameterDatetime))  ]
    TimeLocation = 0x01,

    [Parameter(typeof(ParameterFloat))     ]
    Direction = 0x02,

    [Parameter(typeof(ParameterFloat))     ]
    Speed = 03,

    [Parameter(typeof(ParameterLocation))  ]
    Location  = 0x04,

    [Parameter(typeof(ParameterUnsigned))  ]
    PCN_ID = 0x05,

    [Parameter(typeof(ParameterText))      ]
    Phone = 0x06,

    [Parameter(typeof(ParameterText))      ]
    ID = 0x07,

    [Parameter(typeof(ParameterText))      ]
    Raw_XML = 0x08,

    [Parameter(typeof(ParameterUnsigned))  ]
    PCN_Event_ID = 0x09,

    [Parameter(typeof(ParameterText))      ]
    PCN_Name = 0x0A,

    [Parameter(typeof(ParameterText))      ]
    PCN_Instruction = 0x0B,

    [Parameter(typeof(ParameterUnsigned))  ]
    PCN_EventGroup_ID = 0x0C,

    [Parameter(typeof(ParameterUnsigned))  ]
    StatusIO = 0x0D,

    [Parameter(typeof(ParameterUnsigned))  ]
    Status = 0x0E,

    [Parameter(typeof(ParameterUnsigned))  ]
    ADC0 = 0x0F,

    [Parameter(typeof(ParameterUnsigned))  ]
    ADC1 = 0x10,

    [Parameter(typeof(ParameterUnsigned))  ]
    Mileage  = 0x11,

    [Parameter(typeof(ParameterDatetime))  ]
    TimeDevice = 0x12,

    [Parameter(typeof(ParameterText))      ]
    PCN_Type_Channel = 0x13,

    [Parameter(typeof(ParameterUnsigned))  ]
    PCN_Region = 0x14,

    [Parameter(typeof(ParameterUnsigned))  ]
    PCN_New_Position = 0x15,

    [Parameter(typeof(ParameterLocation))  ]
    PCN_Peleng = 0x16,

    [Parameter(typeof(ParameterUnsigned))  ]
    ARKAN3_Logic = 0x17,

    [Parameter(typeof(ParameterText))      ]
    MAGIC_UID = 0x18,

    [Parameter(typeof(ParameterUnsigned))  ]
    PCN_KeyID = 0x19,

    [Parameter(typeof(ParameterDatetime))  ]
    Case_Stopped = 0x1A,

    [Parameter(typeof(ParameterText))      ]
    Case_Report = 0x1B,

    [Parameter(typeof(ParameterBoolean))  ]
    Case_Closed = 0x1C,

    /// <summary>
    /// Case_Closed_Reason and Case_SWAT_Group are the only codes tagged with ParameterReference.
    /// </summary>
    [Parameter(typeof(ParameterReference))  ]
    Case_Closed_Reason = 0x1D,

    [Parameter(typeof(ParameterBoolean)) ]
    Case_Closed_InPanic = 0x1E,

    /// <summary>
    /// Case_ID is the only code tagged with ParameterLong. Every other numeric code uses
    /// ParameterUnsigned, ParameterInteger or ParameterFloat.
    /// </summary>
    [Parameter(typeof(ParameterLong))     ]
    Case_ID = 0x1F,

    [Parameter(typeof(ParameterReference))  ]
    Case_SWAT_Group = 0x20,

    [Parameter(typeof(ParameterDatetime))  ]
    Case_SWAT_Arrive = 0x21,

    [Parameter(typeof(ParameterDatetime))  ]
    Case_SWAT_Cancel = 0x22,

    [Parameter(typeof(ParameterDatetime))  ]
    Case_SWAT_Depart = 0x23,
    
    /// <summary>
    /// Device_Activity and Signal_Source use ParameterInteger, the signed class, while counters
    /// such as Mileage and ADC0 use ParameterUnsigned.
    /// </summary>
    [Parameter(typeof(ParameterInteger))  ]
    Device_Activity = 0x24,
    
    [Parameter(typeof(ParameterBoolean)) ]
    Case_Created_Manual = 0x25,

    [Parameter(typeof(ParameterDatetime))  ]
    Case_Manual_Transfer = 0x26,

    [Parameter(typeof(ParameterBoolean)) ]
    Is_BlackBox = 0x27,

    [Parameter(typeof(ParameterInteger))  ]
    Signal_Source = 0x28,
  }

  /// <summary>
  /// Byte-backed, so every value must stay within 0-255.
  /// </summary>
  public enum PhoneCommandEnum : byte
  {
    /// <summary>
    /// Each Description is the member name without its CMD_ prefix. CMD_TRANSFER at 8 is the
    /// highest value, well inside the byte range.
    /// </summary>
    [Description("ANSWER")]   CMD_ANSWER =  0,
    [Description("HANGUP")]   CMD_HANGUP =  1,
    [Description("MUTE")]     CMD_MUTE   =  2,
    [Description("UNMUTE")]   CMD_UNMUTE =  3,
    [Description("HOLD")]     CMD_HOLD   =  4,
    [Description("UNHOLD")]   CMD_UNHOLD =  5,
    [Description("DIAL")]     CMD_DIAL   =  6,
    [Description("REDIRECT")] CMD_REDIRECT =  7,
    [Description("TRANSFER")] CMD_TRANSFER =  8,
  }

  /// <summary>
  /// The shared actions (ANSWER to UNHOLD) are numbered 5-10 here, not 0-5 as in PhoneCommandEnum,
  /// so the two enums cannot be cast into each other.
  /// </summary>
  public enum PhoneEventEnum
  {
    [Description("DIAL_INFO")]  DIAL_INFO  =  0,
    [Description("CONNECT")]    CONNECT    =  1,
    [Description("DISCONNECT")] DISCONNECT =  2,
    [Description("DIAL_IN")]    DIAL_IN    =  3,
    [Description("DIAL_OUT")]   DIAL_OUT   =  4,
    /// <summary>
    /// Subtracting 5 from any of ANSWER to UNHOLD gives the matching PhoneCommandEnum value, so
    /// HANGUP 6 maps to CMD_HANGUP 1. CMD_DIAL, CMD_REDIRECT and CMD_TRANSFER have no event with
    /// the same name.
    /// </summary>
    [Description("ANSWER")]     ANSWER     =  5,
    [Description("HANGUP")]     HANGUP     =  6,
    [Description("MUTE")]       MUTE       =  7,
    [Description("UNMUTE")]     UNMUTE     =  8,
    [Description("HOLD")]       HOLD       =  9,
    [Description("UNHOLD")]     UNHOLD     =  10,
  }

  /// <summary>
  /// Byte-backed and numbered from 1, so default(RefSendStatus) is 0, which matches no member.
  /// </summary>
  public enum RefSendStatus : byte
  {
    [Description("передан")]
    Transmitted = 0x01,

    [Description("доставлен")]
    Delivered = 0x02,

    [Description("не доставлен")]
    Undelivered = 0x03,

    [Description("не поддерживается")]
    Unsupported = 0x04,
  }

  /// <summary>
  /// 0x09 is unused, and Call is 0x0a.
  /// </summary>
  public enum RefTableType : byte
  {
    /// <summary>
    /// Byte-backed with no 0 member, so default(RefTableType) is an unnamed value.
    /// </summary>
    Command = 0x01,
    Signal  = 0x02,
    Event   = 0x03,
    Case    = 0x04,
    RoutingHistory          = 0x05,
    DpuResponseStatusHistory = 0x06,
    SignalFilter            = 0x07,
    CaseIgnore              = 0x08,
    Call                    = 0x0a
  }

  /// <summary>
  /// Byte-backed, with codes running without gaps from 1 to 10 (0x0A is RemoteDisarm). An unset
  /// value is 0, which matches no class.
  /// </summary>
  public enum SignalClass : byte
  {
    [Description("постановка")]
    Arm = 0x01,

    [Description("снятие")]
    Disarm = 0x02,

    [Description("тревога")]
    Alarm = 0x03,

    [Description("сработка")]
    WorkOff = 0x04,

    [Description("информация")]
    Info = 0x05,

    [Description("тест")]
    Test = 0x06,

    [Description("скрытый")]
    Hidden = 0x07,

    [Description("ответ")]
    Response = 0x08,

    [Description("служебный")]
    Service = 0x09,

    [Description("удаленное снятие")]
    RemoteDisarm = 0x0A
  }

  /// <summary>
  /// Expired is 3 and Manual is 5 here, the same numbers and Description texts as in
  /// CaseFilterCancelReason, so those two values coincide across the enums. Codes 1, 2 and 4 exist
  /// only here.
  /// </summary>
  public enum SignalFilterCancelReason
  {
    [Description("по снятию")]
    Disarmed = 0x1,

    [Description("по другому сигналу")]
    DifferentAlarm = 0x2,

    [Description("по окончанию периода")]
    Expired = 0x3,

    [Description("по исключению из нереагирования")]
    CaseFilterCancelled = 0x4,

    [Description("вручную")]
    Manual = 0x05
  }

  /// <summary>
  /// Every named option is a distinct single bit (1, 2, 4, 8), so options combine with bitwise OR.
  /// For example, CancelByDisarm | TTLMode is 5, and ToString prints it as "CancelByDisarm,
  /// TTLMode". None is 0, so HasFlag(None) is true for any value.
  /// </summary>
  [System.Flags]
  public enum SignalFilterOptions
  {
    None = 0,

    [Description("Отменять по удалённому снятию (по SMS)")]
    CancelByRemoteDisarm = 2,

    /// <summary>
    /// CancelByDisarm owns bit 1 even though it is declared after bit 2. Declaration order does not
    /// affect the values or how combinations are tested.
    /// </summary>
    [Description("Отменять по снятию")]
    CancelByDisarm = 1,

    [Description("Быстрый фильтр (по TTL последнего сигнала)")]
    TTLMode = 4,

    [Description("Требуется переопределить время постановки/отмены по получении")]
    AutoTime = 8,
  }

  /// <summary>
  /// Negative values mark failure or lack of support. Undelivered (-1) and Undelivered2 (13) share
  /// the same description text.
  /// </summary>
  public enum SignalReceivedStatusEnum
  {
    [Description("Отслеживание статуса не поддерживается")]
    NotSupported = -2,

    [Description("Сигнал не доставлен на")]
    Undelivered = -1,

    /// <summary>
    /// InProcess is 0, so it is the default status. The codes run without gaps from -2 to 19, so
    /// the next free code is 20.
    /// </summary>
    [Description("Идет обработка сигнала")]
    InProcess = 0,

    [Description("Принят на")]
    Accepted = 1,

    [Description("Отправлен на АРМ")]
    SendToARM = 2,

    [Description("Принят на АРМ")]
    AcceptedOnARM = 3,

    [Description("Сброшен на АРМ")]
    ResetOnARM = 4,

    [Description("Передан в отработку АРМ")]
    TransferredToProcessing = 5,

    [Description("Отработан на АРМ")]
    ProcessedOnARM = 6,

    [Description("Отправлен на")]
    SendTo = 7,

    [Description("Не доставлен - АРМ не подключен")]
    NotDeliveredToARM = 8,

    [Description("Передан в отработку с маршрутизацией")]
    TransferredToProcessingWithRouting = 9,

    /// <summary>
    /// Codes 10 and 11 form a capture/release pair for one alarm.
    /// </summary>
    [Description("'Захват' тревоги пользователем")]
    AlarmCaptuteByUser = 10,

    [Description("Освобождение 'захваченной' тревоги пользователем")]
    AlarmRelease = 11,

    [Description("Сброс тревожного окна на АРМ")]
    AlarmWindowReset = 12,

    [Description("Сигнал не доставлен на")]
    Undelivered2 = 13,

    [Description("Выключение фильтра")]
    FilterOff = 14,

    /// <summary>
    /// FilterOff is 14 and FilterOn is 15, the reverse of their on/off order in the names.
    /// </summary>
    [Description("Включение фильтра")]
    FilterOn = 15,

    [Description("Переведение в тестирование")]
    TestModeOn = 16,

    [Description("Включение в обслуживание")]
    IncludingInService = 17,

    [Description("Считано клиентом из БД")]
    ReceivedFromDB = 18,

    [Description("Отправлено по протоколу ПЦН-4А (без подтвержд.)")]
    SendAsPCN4A = 19,
  }

  /// <summary>
  /// Unknown is 0, so an unset SignalType reads as Unknown rather than as either guard state.
  /// </summary>
  public enum SignalType
  {
    Unknown  = 0,
    GuardON  = 1,
    GuardOFF = 2
  }
}
