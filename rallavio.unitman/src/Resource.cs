/*
 * Models a named resource instance with a list of parameters, plus parameter records and
 * timestamped parameter values. The constructor that takes parameters adds a clone of each one.
 * Clone builds a copy from either the current list or a substitute list and keeps Name and
 * Instance. The override clone calls the Cloneable base and then fills the copy's Parameters
 * through cloneList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using rallavio.utils;

namespace rallavio.unitman
{
    [Serializable]
    public class Resource : Cloneable<Resource>
    {
        public string Instance { get; set; }
        public Resources Name { get; set; }
        /// <summary>
        /// Both constructors start a new list rather than holding the caller's list object.
        /// </summary>
        public List<ResourceParameter> Parameters { get; private set; }

        public Resource()
        {
            this.Parameters = new List<ResourceParameter>();
        }

        public Resource(IEnumerable<ResourceParameter> parameters_)
        {
            this.Parameters = new List<ResourceParameter>();
            // Each given parameter is added as its own clone, not the same object. A null sequence
            // throws at ToList.
            parameters_.ToList<ResourceParameter>().ForEach(p => this.Parameters.Add(p.clone()));
        }

        /// <summary>
        /// With parameters_ left null (the default), the copy gets clones of the current
        /// parameters. Otherwise the given set replaces them while Name and Instance are kept.
        /// </summary>
        public Resource Clone(IEnumerable<ResourceParameter> parameters_ = null)
        {
            Resource copy = new Resource(parameters_ != null ? parameters_ : this.Parameters);
            copy.Name = this.Name;
            copy.Instance = this.Instance;

            return copy;
        }

        public override Resource clone()
        {
            Resource copy = base.clone();
            base.cloneList(this.Parameters, copy.Parameters);

            return copy;
        }
    }

    [Serializable]
    public class ResourceParameter : Cloneable<ResourceParameter>
    {
        public int Id { get; set; }
        public ResourceParameters Name { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
        public bool IsDynamic { get; set; }
        public DateTime DateModify { get; set; }
    }

    [Serializable]
    public class ResourceParameterHistory
    {
        public DateTime DateModify { get; set; }
        public object Value { get; set; }
    }
}
