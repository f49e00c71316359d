/*
 * Unit states with display labels, numbered by declaration order from Assigned at 0 to Error at 5,
 * so inserting shifts later values.
 */
using rallavio.utils;
using System.ComponentModel;

namespace rallavio.unitman
{
  public enum UnitStates
  {
    [Description("назначен")]
    Assigned,
    [Description("установлен")]
    Installed,
    [Description("загружен")]
    Loaded,
    [Description("запущен")]
    Started,
    [Description("выгружен")]
    Unloaded,
    [Description("ошибка")]
    Error,
  }
}
