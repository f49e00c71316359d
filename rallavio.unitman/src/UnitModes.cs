using rallavio.aip;
using rallavio.aip.message;
using rallavio.unitman.message;
using rallavio.utils;
using System.ComponentModel;

namespace rallavio.unitman
{
  /// <summary>
  /// Values are implicit from 0; append new modes at the end to keep existing numbers.
  /// </summary>
  public enum UnitModes
  {
    [Description("активный")]
    Active,
    [Description("холодный резерв")]
    ColdReserve,
    [Description("горячий резерв")]
    HotReserve,
    /// <summary>
    /// The client's name for ColdReserve: the unit is stopped and stays loaded.
    /// </summary>
    [Description("холодный резерв")]
    Stop = ColdReserve,
    /// <summary>
    /// The unit is stopped and unloaded.
    /// </summary>
    [Description("деактивирован")]
    Deactivate = 3,
  }
}
