using System.ComponentModel;

namespace rallavio.unitman
{
    /// <summary>
    /// a class for storing all available perfomance counter units
    /// </summary>
    public enum ParameterUnits
    {
        /// <summary>
        /// No unit: GetUnit's answer for a parameter without a unit attribute.
        /// </summary>
        None = 0,

        // bits (for client - server communication)
        [Description("бит/с")]
        BitPerSec = 10,
        /// <summary>
        /// The Description holds the display label shown for the unit.
        /// </summary>
        [Description("Кбит/с")]
        KBitPerSec = 11,
        [Description("Мбит/с")]
        MBitPerSec = 12,
        [Description("Гбит/с")]
        GBitPerSec = 13,

        // bytes (initial for client system resources monitoring
        [Description("байт")]
        Byte = 20,
        [Description("КБ")]
        KByte = 21,
        [Description("МБ")]
        MByte = 22,
        [Description("ГБ")]
        GByte = 23,

        // speed bytes (initial for client system performance monitoring)
        [Description("байт/с")]
        BytePerSec = 30,
        [Description("КБ/с")]
        KBytePerSec = 31,
        [Description("МБ/с")]
        MBytePerSec = 32,
        [Description("ГБ/с")]
        GBytePerSec = 33,

        // frequency; Normalize steps it by 1000
        [Description("ГГц")]
        GHz = 43,

        /// <summary>
        /// Percent stands apart at 100, outside the grouped ranges.
        /// </summary>
        [Description("%")]
        Percent = 100,
    }
}
