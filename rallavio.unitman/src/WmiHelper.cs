using System;

namespace rallavio.unitman
{
    using rallavio.utils;

    /// <summary>
    /// an attribute class for storing all available perfomance counter acquisition sources 
    /// </summary>
    public class SourceAttribute : Attribute
    {
        /// <summary>
        /// description string of the perfomance counter acquisition source
        /// </summary>
        public string WmiSource { get; set; }
        /// <summary>
        /// Optional second source name; it is null when the two-argument constructor gets only one
        /// name.
        /// </summary>
        public string WmiPerfSource { get; set; }

        /// <summary>
        /// source type
        /// </summary>
        public SourceTypes Source { get; set; }

        /// <summary>
        /// parametrized constructor
        /// </summary>
        public SourceAttribute(string sWmiSource_, string sWmiPerfName_ = null)
        {
            this.WmiSource = sWmiSource_;
            this.WmiPerfSource = sWmiPerfName_;
        }

        public SourceAttribute() { }

        /// <summary>
        /// key-value extraction method
        /// </summary>
        public static SourceAttribute Get<T>(T en_)
        { return @enum.GetEnumAttribute<T, SourceAttribute>(en_); }
    }

    /// <summary>
    /// an attribute class for storing all available perfomance counter units
    /// </summary>
    public class ParameterUnitAttribute : Attribute
    {
        /// <summary>
        /// the unit
        /// </summary>
        public ParameterUnits Unit { get; private set; }

        /// <summary>
        /// parametrized constructor
        /// </summary>
        public ParameterUnitAttribute(ParameterUnits unit_)
        { this.Unit = unit_; }

        public ParameterUnitAttribute() { }

        /// <summary>
        /// key-value extraction method
        /// </summary>
        public static ParameterUnits GetUnit<T>(T en_)
        {
            ParameterUnitAttribute attr = @enum.GetEnumAttribute<T, ParameterUnitAttribute>(en_);

            // A value with no unit attribute yields the default unit, which is zero and matches no
            // named unit.
            return attr == null ? default(ParameterUnits) : attr.Unit;
        }
    }

    /// <summary>
    /// Marks per enum value whether it may be given to a unit and whether it is set by hand.
    /// </summary>
    public class ResourceUsageAttribute : Attribute
    {
        public bool CanBeAssignedToUnit { get; private set; }
        public bool IsManual { get; private set; }

        public ResourceUsageAttribute(bool bCanBeAssignedToUnit_, bool bIsManual_)
        {
            this.CanBeAssignedToUnit = bCanBeAssignedToUnit_;
            this.IsManual = bIsManual_;
        }

        /// <summary>
        /// key-value extraction method
        /// </summary>
        public static ResourceUsageAttribute Get<T>(T en_)
        { return @enum.GetEnumAttribute<T, ResourceUsageAttribute>(en_); }
    }
}
