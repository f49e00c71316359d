/*
 * Attribute that carries a single name string, set once through its constructor.
 */
using System;

namespace rallavio.utils
{
    public class DataFieldAttribute : Attribute
    {
        public string Name { get; private set; }

        public DataFieldAttribute(string sName_)
        {
            Name = sName_;
        }
    }
}
