namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 采集设备类型
    /// </summary>
    public enum EquipType
    {

        /// <summary>
        /// 倍福PLC
        /// </summary>
        BeckhoffPLC = 0,

        /// <summary>
        /// ModbusTcp协议
        /// </summary>
        ModbusTcp = 1,

        /// <summary>
        /// ModbusUDP协议
        /// </summary>
        ModbusUDP = 2,

        /// <summary>
        /// ModbusRTU协议
        /// </summary>
        ModbusRTU = 3,

        /// <summary>
        /// OPCUa协议
        /// </summary>
        OpcUa = 4,

        /// <summary>
        /// 欧姆可PLC
        /// </summary>
        FinsTcp = 5,

        /// <summary>
        /// INI文件
        /// </summary>
        IniFile = 6,

        /// <summary>
        /// 共享内存
        /// </summary>
        SharedMemory = 7
    }
}
