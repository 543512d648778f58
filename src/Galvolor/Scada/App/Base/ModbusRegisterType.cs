namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// MODBUS寄存器类型
    /// </summary>
    public enum ModbusRegisterType
    {
        /// <summary>
        /// Values are explicit; add new register kinds with fresh numbers.
        /// </summary>
        HoldingRegister = 0,//保持寄存器(读写)

        Coil = 1, //线圈(读写)

        DiscreteInput = 2,  //离散输入量(只读)

        InputRegister = 3 //输入寄存器(只读)
    }
}
