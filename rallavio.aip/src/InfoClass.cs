using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace rallavio.aip
{
  /// <summary>
  /// This value is byte 0 of a UnitID GUID. Common (0) means no class is set, so ContainsClass is
  /// false for it.
  /// </summary>
  public enum InfoClass : byte
  {
    [Description("Информационный протокол АРКАН")]
    Common = 0x00,

    [Description("Депозитарий модулей")]
    UnitDepository = 0x01,

    [Description("Менеджер модулей")]
    UnitRunner = 0x02,

    /// <summary>
    /// The unit manager's name in its client and server; the same value as UnitRunner.
    /// </summary>
    [Description("Менеджер модулей")]
    Unitman = UnitRunner,

    [Description("Адаптеры БД")]
    Database = 0x03,

    [Description("AIP прокси")]
    AIPproxy = 0x04,

    [Description("Installer")]
    Installer = 0x05,

    [Description("Внешний канал связи")]
    Link = 0x06,

    [Description("Диспетчер")]
    Dispatcher = 0x07,

    [Description("Пульт")]
    Console = 0x08,

    [Description("WCF")]
    WCF = 0x09,

    [Description("Телефония")]
    Phone = 0x0A,

    [Description("Логический модуль телефонии")]
    PhoneLogic = 0x0B,

    [Description("Диспетчер адаптеров устройств")]
    DeviceDispatcher = 0x0C,

    /// <summary>
    /// 200 stands apart from the consecutive codes 0x00-0x0C and still fits in the byte.
    /// </summary>
    [Description("Тестер AIP")]
    AIPTester = 200,

    /// <summary>
    /// Tool units, loaded last by the unit manager client; the same value as AIPTester.
    /// </summary>
    [Description("Тестер AIP")]
    Tool = AIPTester,
  }
}
