/*
 * Class-level metadata for a logic unit: numeric type, info class, default configuration text and
 * name, used for its ID and logger name.
 */
using System;

using rallavio.aip;

namespace rallavio.alu
{
  [AttributeUsage( AttributeTargets.Class, AllowMultiple = false )]
  public class LogicUnitInformationAttribute : Attribute
  {
    public uint Type { get; set; }
    
    public InfoClass Class { get; set; }
    
    public string DefaultConfig { get; set; }
    public string Name { get; set; }
  }
}
