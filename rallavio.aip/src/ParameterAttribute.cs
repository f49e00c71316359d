/*
 * Marks a field with the Type held in Class, which the attribute's single constructor sets.
 */
using System;

namespace rallavio.aip
{
  [AttributeUsage(AttributeTargets.Field)]
  public class ParameterAttribute: Attribute
  {
    #region Public props

    public Type Class { get; set; }

    #endregion
    #region ctor

    public ParameterAttribute(Type class_)
    {
      Class = class_;
    }

    #endregion        
  }
}
