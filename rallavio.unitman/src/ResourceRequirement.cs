/*
 * Holds text minimum, exact and maximum values for the resource parameter named by ParameterId.
 */
using System;

using rallavio.utils;

namespace rallavio.unitman
{
    [Serializable]
    public class ResourceRequirement : Cloneable<ResourceRequirement>
    {
        public int ParameterId { get; set; }
        public string MinValue { get; set; }
        public string ExactValue { get; set; }
        public string MaxValue { get; set; }
    }
}
