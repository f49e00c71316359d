/*
 * Marks an assembly, at most once, with the Rallavio assembly type passed to the constructor.
 */
using System;

namespace rallavio {

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
  public class RallavioAssemblyInfoAttribute : Attribute
  {
    public RallavioAssemblyTypes RallavioType;

    public RallavioAssemblyInfoAttribute(RallavioAssemblyTypes type_) {
      this.RallavioType = type_;
    }
  }
}
