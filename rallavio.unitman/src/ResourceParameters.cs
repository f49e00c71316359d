/*
 * Lists the parameters that can be measured on a resource, each tagged with where its value comes
 * from, its unit and a display label. A plain string given to Source names the property to read,
 * while the named WmiSource and Source values pick a property and one of the SourceTypes. Many
 * entries have an alias that takes the same number and repeats its attributes, so both names stand
 * for one value. Numbers run from 1 to 54 with no gaps, and each alias points at an entry declared
 * above it.
 */
using System;
using System.ComponentModel;
using rallavio.unitman.message;

namespace rallavio.unitman
{
  [SerializableAttribute()]
  public enum ResourceParameters
  {
    [Source("Name"), Description("название")]
    Name = 1,
    /// <summary>
    /// CpuProcName shares the number 1 with Name, so at run time they are one value and turning it
    /// into text may give either name. Its attributes repeat Name's so that attribute lookup by
    /// either field name gives the same result, and a change to one of the pair must be copied to
    /// the other.
    /// </summary>
    [Source("Name"), Description("название")]
    CpuProcName = Name,
    [Source("Caption"), Description("название")]
    Caption = 2,
    [Source("Caption"), Description("название")]
    DriveCaption = Caption,
    [Source("Description"), Description("название")]
    Description = 3,
    [Source("Version"), Description("версия")]
    Version = 4,
    [Source("Version"), Description("версия")]
    OsVersion = Version,
    /// <summary>
    /// Names no property and no unit, only the Benchmark source type.
    /// </summary>
    [Source(Source = SourceTypes.Benchmark), Description("производительность")]
    Perfomance = 5,
    [Source("ProcessorId"), Description("идентификатор")]
    CPUid = 6,
    /// <summary>
    /// Gives only a WmiSource and no source type, unlike the WmiPerf entries below, which set both.
    /// </summary>
    [Source(WmiSource = "LoadPercentage"), ParameterUnit(ParameterUnits.Percent), Description("загрузка")]
    CPULoad = 7,
    [Source(WmiSource = "LoadPercentage"), ParameterUnit(ParameterUnits.Percent), Description("загрузка")]
    CpuCoreLoadPercent = CPULoad,
    [Source("NumberOfCores"), Description("ядер")]
    CPUCores = 8,
    /// <summary>
    /// DeviceID also backs PartitionPath, so the property name alone does not identify a parameter;
    /// Win32_Processor and Win32_LogicalDisk, named on Resources, both have a DeviceID.
    /// </summary>
    [Source("DeviceID"), ResourceUsage(true, false), Description("номер")]
    CPUNumber = 9,
    /// <summary>
    /// In Byte, while the memory totals below are in KByte: a 500 GB volume arrives as
    /// 500,000,000,000, an 8 GiB memory total as 8,388,608.
    /// </summary>
    [Source("Size"), ParameterUnit(ParameterUnits.Byte), Description("размер")]
    PartitionSize = 10,
    [Source("Size"), ParameterUnit(ParameterUnits.Byte), Description("размер")]
    Size = PartitionSize,
    [Source("DeviceID"), ResourceUsage(true, false), Description("путь")]
    PartitionPath = 11,
    [Source("DeviceID"), ResourceUsage(true, false), Description("путь")]
    DeviceId = PartitionPath,
    [Source("FreeSpace"), ParameterUnit(ParameterUnits.Byte), Description("свободно")]
    PartitionFree = 12,
    [Source("FreeSpace"), ParameterUnit(ParameterUnits.Byte), Description("свободно")]
    FreeSpace = PartitionFree,
    /// <summary>
    /// A bare Source names neither a property nor a source type.
    /// </summary>
    [Source, ParameterUnit(ParameterUnits.Percent), Description("заполнение")]
    PartitionLoad = 13,
    [Source, ParameterUnit(ParameterUnits.Percent), Description("заполнение")]
    FsAvailablePercent = PartitionLoad,
    /// <summary>
    /// These four name a performance property with the WmiPerf source type; a 10 MB/s read rate
    /// arrives as 10,000,000 BytePerSec.
    /// </summary>
    [Source(WmiSource = "DiskReadBytesPersec", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.BytePerSec), Description("скорость чтения")]
    PartitionReadBytes = 14,
    [Source(WmiSource = "DiskWriteBytesPersec", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.BytePerSec), Description("скорость записи")]
    PartitionWriteBytes = 15,
    [Source(WmiSource = "PercentDiskReadTime", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Percent), Description("загрузка на чтение")]
    PartitionReadPerc = 16,
    [Source(WmiSource = "PercentDiskWriteTime", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Percent), Description("загрузка на запись")]
    PartitionWritePerc = 17,
    /// <summary>
    /// WMI reports this property in kilobytes; multiply by 1024 before comparing with the Byte
    /// entries, so 4,194,304 KByte is 4,294,967,296 bytes.
    /// </summary>
    [Source("TotalVisibleMemorySize"), ParameterUnit(ParameterUnits.KByte), Description("физической всего")]
    RAMphSize = 18,
    [Source("TotalVisibleMemorySize"), ParameterUnit(ParameterUnits.KByte), Description("физической всего")]
    MemLimit = RAMphSize,
    [Source("FreePhysicalMemory"), ParameterUnit(ParameterUnits.KByte), Description("физической доступно")]
    RAMphFree = 19,
    [Source("FreePhysicalMemory"), ParameterUnit(ParameterUnits.KByte), Description("физической доступно")]
    MemAvailable = RAMphFree,
    /// <summary>
    /// Sets WmiPerf but names no property, while each of the three entries below names one standby
    /// cache property.
    /// </summary>
    [Source(Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Byte), Description("физической кэшировано")]
    RAMphCached = 20,
    [Source(WmiSource = "StandbyCacheCoreBytes", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Byte), Description("физической кэшировано Core")]
    RAMphCachedCore = 21,
    [Source(WmiSource = "StandbyCacheNormalPriorityBytes", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Byte), Description("физической кэшировано Normal")]
    RAMphCachedNormal = 22,
    [Source(WmiSource = "StandbyCacheReserveBytes", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Byte), Description("физической кэшировано Reserve")]
    RAMphCachedReserve = 23,
    [Source, ParameterUnit(ParameterUnits.Percent), Description("загрузка физической")]
    RAMphLoad = 24,
    [Source, ParameterUnit(ParameterUnits.Percent), Description("загрузка физической")]
    MemAvailablePercent = RAMphLoad,
    [Source("TotalVirtualMemorySize"), ParameterUnit(ParameterUnits.KByte), Description("виртуальной всего")]
    RAMviSize = 25,
    [Source("TotalVirtualMemorySize"), ParameterUnit(ParameterUnits.KByte), Description("виртуальной всего")]
    SwapLimit = RAMviSize,
    [Source("FreeVirtualMemory"), ParameterUnit(ParameterUnits.KByte), Description("виртуальной доступно")]
    RAMviFree = 26,
    [Source("FreeVirtualMemory"), ParameterUnit(ParameterUnits.KByte), Description("виртуальной доступно")]
    SwapAvailable = RAMviFree,
    [Source, ParameterUnit(ParameterUnits.Percent), Description("загрузка виртуальной")]
    RAMviLoad = 27,
    [Source, ParameterUnit(ParameterUnits.Percent), Description("загрузка виртуальной")]
    SwapAvailablePercent = RAMviLoad,
    [Source("OSArchitecture"), Description("архитектура")]
    OSArchitecture = 28,
    /// <summary>
    /// Read through SourceTypes.Counters rather than WmiPerf, although its WmiSource has the same
    /// form as the WmiPerf entries.
    /// </summary>
    [Source(WmiSource = "PercentProcessorTime", Source = SourceTypes.Counters), ParameterUnit(ParameterUnits.Percent), Description("загрузка процессора")]
    ProcessCPU = 29,
    [Source(WmiSource = "PercentProcessorTime", Source = SourceTypes.Counters), ParameterUnit(ParameterUnits.Percent), Description("загрузка процессора")]
    AppCpu = ProcessCPU,
    /// <summary>
    /// Unlike ProcessCPU, gives only a Source string and no source type.
    /// </summary>
    [Source("PrivateBytes"), ParameterUnit(ParameterUnits.Byte), Description("выделенная память")]
    ProcessRAM = 30,
    [Source("IPAddress"), ResourceUsage(true, false), Description("IP")]
    IPAddress = 31,    
    [Source("IPAddress"), ResourceUsage(true, false), Description("IP")]
    IPv4Address = IPAddress,
    /// <summary>
    /// This and the next three, like Capacity and LineNumber, carry no Source attribute.
    /// </summary>
    [ResourceUsage(true, false), Description("Внешний IP")]
    ExternalIP = 32,    
    [ResourceUsage(true, false), Description("Внутренний IP")]
    InternalIP = 33,    
    [ResourceUsage(true, false), Description("Внешний порт")]
    ExternalPort = 34,
    [ResourceUsage(true, false), Description("Внутренний порт")]
    InternalPort = 35,
    [Source(WmiSource = "BytesReceivedPersec",Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.BytePerSec), Description("скорость приема")]
    NetworkReceiveBytes = 36,
    [Source(WmiSource = "BytesSentPersec", Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.BytePerSec), Description("скорость отправки")]
    NetworkSendBytes = 37,
    [Source(WmiSource = "BytesTotalPersec",Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.BytePerSec), Description("скорость обмена")]
    NetworkTotalBytes = 38,
    /// <summary>
    /// In BitPerSec while the three rates above are BytePerSec: a 100,000,000 bit/s link moves at
    /// most 12,500,000 bytes per second, so divide by 8 before comparing.
    /// </summary>
    [Source(WmiSource = "CurrentBandwidth",Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.BitPerSec), Description("пропускная способность")]
    NetworkBandwidth = 39,
    /// <summary>
    /// Sets WmiPerf and a Percent unit but names no property.
    /// </summary>
    [Source(Source = SourceTypes.WmiPerf), ParameterUnit(ParameterUnits.Percent), Description("загрузка")]
    NetworkLoad = 40,
    [ResourceUsage(true, false), Description("экземпляр"), Source("INSTANCEID")]
    SQLinstance = 41,    
    [Source("SKUNAME"), Description("редакция")]
    SQLedition = 42,
    [Description("емкость")]
    Capacity = 43,
    /// <summary>
    /// The only parameter that sets both ResourceUsage flags; the other entries with ResourceUsage
    /// set only the first.
    /// </summary>
    [ResourceUsage(true, true), Description("номер линии")]
    LineNumber = 44,
    /// <summary>
    /// The address a unit is bound to, read from the network resource; none binds it to all.
    /// </summary>
    [Source("IPAddress"), ResourceUsage(true, false), Description("IP модуля")]
    UnitIP = 45,
    /// <summary>
    /// Reads the same Version property as Version and OsVersion but has its own number.
    /// </summary>
    [Source("Version"), Description("версия .Net")]
    FrameworkVersion = 46,
    [Source("ServiceName"), ResourceUsage(true, false), Description("служба")]
    ServiceName = 47,
    /// <summary>
    /// Sum of Lock, Local and Listen, worked out by the client.
    /// </summary>
    [Source, Description("активность процесса")]
    ProcActivity = 48,
    [Source("Lock"), Description("блокировки")]
    Lock = 49,
    [Source("Local"), Description("локальные соединения")]
    Local = 50,
    [Source("Listen"), Description("прослушивание")]
    Listen = 51,
    /// <summary>
    /// WMI reports CurrentClockSpeed in megahertz and no unit is set here; the GHz entry below
    /// names no property, and the same clock in GHz is this value over 1000, so 2400 gives 2.4.
    /// </summary>
    [Source("CurrentClockSpeed"), Description("текущая частота")]
    CpuCoreFrequencyActual = 52,
    [Source, ParameterUnit(ParameterUnits.GHz), Description("текущая частота")]
    CpuCoreFrequencyActualGHz = 53,
    /// <summary>
    /// Like CurrentClockSpeed, MaxClockSpeed comes from WMI in megahertz and carries no
    /// ParameterUnit.
    /// </summary>
    [Source("MaxClockSpeed"), Description("максимальная частота")]
    CpuMaxClockSpeed = 54,
  }
}
