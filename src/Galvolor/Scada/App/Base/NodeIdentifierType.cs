/*
 * Says whether an OPC UA node identifier is a string or a number.
 */
namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// OpcuaNode标识类型
    /// </summary>
    public enum NodeIdentifierType
    {
        String = 0,

        Numeric = 1
    }
}
