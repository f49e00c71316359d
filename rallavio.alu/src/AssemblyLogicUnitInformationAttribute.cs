/*
 * Assembly-level variant of the unit metadata that also names a unit type.
 */
using System;

namespace rallavio.alu
{
  [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = false )]
  public class AssemblyLogicUnitInformationAttribute : LogicUnitInformationAttribute
  {
    public Type LogicUnitType { get; set; }
  }
}
