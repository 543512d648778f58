/*
 * Lists the value types a data point can carry, with explicit values 0 to 11 so the stored numbers
 * stay fixed.
 */
using System.ComponentModel;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 数据类型
    /// </summary>
    public enum DataType
    {
        Double = 0,

        Boolean = 1,

        Int16 = 2,

        Int32 = 3,

        Int64 = 4,

        UInt16 = 5,

        UInt32 = 6,

        UInt64 = 7,

        /// <summary>
        /// Float is labeled Single, the .NET name for the C# float type.
        /// </summary>
        [Description("Single")]
        Float = 8,

        SByte = 9,

        Byte = 10,

        String = 11,
    }
}
