/*
 * Lists the kinds of resource a host can have, each with a display label and most with a Source
 * naming one or two WMI classes; where two are given, the second is a formatted performance-data
 * class. HDD, AppMemory, Software and NetFramework are aliases sharing their twin's number and
 * attributes.
 */
using System;
using System.ComponentModel;

namespace rallavio.unitman
{
  [SerializableAttribute()]
  public enum Resources
  {
    [Source("Win32_Processor"), Description("центральный процессор")]
    CPU = 1,
    [Source("Win32_OperatingSystem", "Win32_PerfFormattedData_PerfOS_Memory"), Description("оперативная память")]
    RAM = 2,
    [Source("Win32_LogicalDisk", "Win32_PerfFormattedData_PerfDisk_PhysicalDisk"), Description("том файловой системы")]
    Partition = 3,
    [Source("Win32_LogicalDisk", "Win32_PerfFormattedData_PerfDisk_PhysicalDisk"), Description("том файловой системы")]
    HDD = Partition,
    [Source("Win32_NetworkAdapterConfiguration", "Win32_PerfFormattedData_Tcpip_NetworkInterface"), Description("сетевой интерфейс")]
    Network = 4,
    [Source("Win32_OperatingSystem"), Description("операционная система")]
    OS = 5,
    [Source("Win32_PerfFormattedData_PerfProc_Process"), Description("процесс")]
    Process = 6,
    [Source("Win32_PerfFormattedData_PerfProc_Process"), Description("процесс")]
    AppMemory = Process,
    /// <summary>
    /// SQL, CPUcore, UPS, ExternalChannel and Phone have no Source; UPS and ExternalChannel set
    /// only the second ResourceUsage flag, Phone sets both.
    /// </summary>
    [Description("SQL сервер")]
    SQL = 7,
    [Description("SQL сервер")]
    Software = SQL,
    [Source("Win32_Product"), Description(".Net Framework")]
    Framework = 8,
    [Source("Win32_Product"), Description(".Net Framework")]
    NetFramework = Framework,
    [Description("ядро процессора")]
    CPUcore = 9,
    [ResourceUsage(false, true), Description("ИБП")]
    UPS = 10,
    [ResourceUsage(false, true), Description("Внешний канал")]
    ExternalChannel = 11,
    [Description("Телефон"), ResourceUsage(true, true)]
    Phone = 12,
  }
}
