/*
 * Wraps one EasyModbus ModbusClient, built for TCP/UDP or for a serial line, and maps typed Node
 * values onto Modbus coils, discrete inputs, input registers and holding registers. ReadValue and
 * Write branch first on the node's register type, then on its DataType, then on IsArrary. From
 * that they work out how many 16-bit registers the value spans: one for 16-bit and smaller types,
 * two for 32-bit, four for 64-bit, and half the character count for strings. Values are converted
 * with EasyModbus's static helpers in the register order fixed at construction. Many
 * holding-register transfers pass through private helpers that split them into requests of at most
 * 123 registers. The class never connects on its own, and after Dispose it can no longer be used.
 */
using EasyModbus;
using Galvolor.Scada.App.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using static EasyModbus.ModbusClient;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// Modbus通讯客户端
    /// </summary>
    public class ModbusCommunicationClient : ICommunicationClient, IDisposable
    {
        /// <summary>
        /// The one EasyModbus client that every read and write goes through. One of the two
        /// constructors sets it and Dispose clears it to null, so no member may be used after
        /// Dispose.
        /// </summary>
        private ModbusClient modbusClient;
        /// <summary>
        /// Word order used by every 32-bit and 64-bit conversion in both ReadValue and Write, so a
        /// value written through this class decodes the same way when read back.
        /// </summary>
        private RegisterOrder registerOrder;
        /// <summary>
        /// Backing field for ReconnectTime.
        /// </summary>
        private int _reconnectTime;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <param name="port">端口</param>
        /// <param name="slaveId">从站ID</param>
        /// <param name="highLowBit">高低位顺序</param>
        /// <param name="udpFlag">是否使用UDP</param>
        public ModbusCommunicationClient(string ip, int port,byte slaveId,int highLowBit=0, bool udpFlag = false)
        {
            // Network constructor: the client is created with address and port but is not
            // connected; Connect must be called before the first ReadValue or Write.
            this.modbusClient = new ModbusClient(ip, port);
            // UDPFlag selects UDP instead of TCP to the same host and port.
            this.modbusClient.UDPFlag = udpFlag;
            // The unit identifier goes into every request, so one instance addresses a single
            // slave device.
            this.modbusClient.UnitIdentifier = slaveId;
            // highLowBit is cast straight to RegisterOrder without a range check, so it must be
            // the integer value of a defined member; the default 0 maps to the enum's zero member.
            this.registerOrder = (RegisterOrder)highLowBit;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serialPort">串口</param>
        /// <param name="slaveId">从站ID</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="stopBits">停止位</param>
        /// <param name="parity">奇偶校验</param>
        /// <param name="highLowBit">高低位顺序</param>
        public ModbusCommunicationClient(string serialPort, byte slaveId, int baudRate, StopBits stopBits, Parity parity,int highLowBit = 0)
        {
            // Serial constructor: only the port name is passed to ModbusClient, and the line
            // settings below are applied afterwards, so they are in place before Connect is
            // called.
            this.modbusClient = new ModbusClient(serialPort);
            this.modbusClient.Parity = parity;
            this.modbusClient.UnitIdentifier = slaveId;
            this.modbusClient.Baudrate = baudRate;
            this.modbusClient.StopBits = stopBits;
            // Same unchecked cast of highLowBit as in the network constructor.
            this.registerOrder = (RegisterOrder)highLowBit;
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool Connected
        {
            // Reads the state from the client; after Dispose the field is null, so this getter
            // throws NullReferenceException.
            get { return this.modbusClient.Connected; }
        }

        /// <summary>
        /// 连接
        /// </summary>
        public void Connect()
        {
            // Opens the socket or serial port; any exception raised by EasyModbus reaches the
            // caller unchanged.
            this.modbusClient.Connect();
        }

        /// <summary>
        /// 资源Dispose
        /// </summary>
        public void Dispose()
        {
            // Disconnect runs before the reference is dropped so the socket or port is released; a
            // second Dispose call would hit the null field and throw.
            this.modbusClient.Disconnect();
            this.modbusClient = null;
        }

        /// <summary>
        /// 读取节点值
        /// </summary>
        /// <param name="node">节点</param>
        public void ReadValue(Node node)
        {
            // NumericIdentifier is the start address of every request below. For coils only
            // Boolean nodes are read; any other DataType leaves node.Value unchanged, with no
            // error.
            if(node.ModbusRegisterType == ModbusRegisterType.Coil)
            {
                if (node.DataType == DataType.Boolean)
                {
                    if (!node.IsArrary)
                    {
                        // A single coil is read as a one-element array and element 0 is stored as
                        // a bool; the array branch stores the whole bool[] of ArraryLength items.
                        node.Value = this.modbusClient.ReadCoils(node.NumericIdentifier, 1)[0];
                    }
                    else
                    {
                        node.Value = this.modbusClient.ReadCoils(node.NumericIdentifier, node.ArraryLength);
                    }
                }
            }
            else if(node.ModbusRegisterType == ModbusRegisterType.DiscreteInput)
            {
                // 离散输入与线圈一样按位读取
                if (node.DataType == DataType.Boolean)
                {
                    // Same shape as for coils: a bool for a scalar, a bool[] of ArraryLength for
                    // an array; non-Boolean types leave Value untouched.
                    if (!node.IsArrary)
                    {
                        node.Value = this.modbusClient.ReadDiscreteInputs(node.NumericIdentifier, 1)[0];
                    }
                    else
                    {
                        node.Value = this.modbusClient.ReadDiscreteInputs(node.NumericIdentifier, node.ArraryLength);
                    }
                }
            }
            else if(node.ModbusRegisterType == ModbusRegisterType.HoldingRegister || node.ModbusRegisterType == ModbusRegisterType.InputRegister)
            {
                // In holding and input registers Booleans are packed as bits of 16-bit words, not
                // stored one per register.
                if(node.DataType == DataType.Boolean)
                {
                    if (node.IsArrary)
                    {
                        // Ceiling division of the flag count by 16 gives the register count. For
                        // 20 flags, 20 % 16 = 4 > 0, so 20 / 16 + 1 = 2 registers are read.
                        int length = node.ArraryLength % 16 > 0 ? node.ArraryLength / 16 + 1 : node.ArraryLength / 16;
                        int[] datas;
                        if (node.ModbusRegisterType == ModbusRegisterType.HoldingRegister)
                        {
                            // Holding registers go through the chunked helper; input registers are
                            // read in a single call.
                            datas = ReadHoldingRegisters(node.NumericIdentifier, length);
                        }
                        else
                        {
                            datas = this.modbusClient.ReadInputRegisters(node.NumericIdentifier, length);
                        }
                        // Scratch buffer for every bit of every register read, 32 bits in the
                        // 20-flag example, before the tail is cut off.
                        bool[] tempbools = new bool[length * 16];
                        for (int i = 0; i < datas.Length; i++)
                        {
                            for (int j = 0; j < 16; j++)
                            {
                                // Bit j of register i lands at index i*16+j, so the lowest bit of
                                // the first register is flag 0; Write packs flags in this same
                                // order.
                                tempbools[i * 16 + j] = ((datas[i] >> j) & 1) == 1;
                            }
                        }
                        // Only the first ArraryLength bits are kept; with 20 flags, bits 20 to 31
                        // of the second register are dropped.
                        bool[] bools = new bool[node.ArraryLength];
                        for (int i = 0; i < node.ArraryLength; i++)
                        {
                            bools[i] = tempbools[i];
                        }
                        node.Value = bools;
                    }
                    else
                    {
                        int[] tempValues;
                        if (node.ModbusRegisterType == ModbusRegisterType.HoldingRegister)
                        {
                            tempValues = this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier, 1);
                        }
                        else
                        {
                            tempValues = this.modbusClient.ReadInputRegisters(node.NumericIdentifier,1);
                        }
                        // A scalar Boolean is only bit 0 of the register and the other 15 bits are
                        // ignored; Write stores 1 or 0 in the whole register, which this decodes
                        // back.
                        node.Value = ((tempValues[0] & 1) == 1);
                    }
                }
                else if(node.DataType == DataType.Int16 || node.DataType == DataType.UInt16 || node.DataType == DataType.Byte || node.DataType == DataType.SByte)
                {
                    if (node.IsArrary)
                    {
                        // These four types use one register per element, so ArraryLength registers
                        // are read from NumericIdentifier, with holding registers going through
                        // the chunked helper.
                        var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                            ? ReadHoldingRegisters(node.NumericIdentifier, node.ArraryLength)
                            : this.modbusClient.ReadInputRegisters(node.NumericIdentifier,node.ArraryLength);
                        // If the read returns null or no values, node.Value keeps its previous
                        // content.
                        if(tempValues != null && tempValues.Length > 0)
                        {
                            if (node.DataType == DataType.Int16)
                            {
                                short[] values = new short[tempValues.Length];
                                for (int i = 0; i < tempValues.Length; i++)
                                {
                                    // The int is narrowed to short; in an unchecked context only
                                    // the low 16 bits remain, so 65535 becomes -1.
                                    values[i] = (short)tempValues[i];
                                }
                                node.Value = values;
                            }
                            else if (node.DataType == DataType.UInt16)
                            {
                                ushort[] values = new ushort[tempValues.Length];
                                for (int i = 0; i < tempValues.Length; i++)
                                {
                                    // Same narrowing to ushort: the low 16 bits of each register
                                    // are read as an unsigned number.
                                    values[i] = (ushort)tempValues[i];
                                }
                                node.Value = values;
                            }
                            else if (node.DataType == DataType.Byte)
                            {
                                byte[] values = new byte[tempValues.Length];
                                for (int i = 0; i < tempValues.Length; i++)
                                {
                                    // Narrowing to byte keeps only the low 8 bits of each
                                    // register, so 300 would become 44 and the high byte is lost.
                                    values[i] = (byte)tempValues[i];
                                }
                                node.Value = values;
                            }
                            else if (node.DataType == DataType.SByte)
                            {
                                sbyte[] values = new sbyte[tempValues.Length];
                                for (int i = 0; i < tempValues.Length; i++)
                                {
                                    // Narrowing to sbyte keeps the low 8 bits as a signed value,
                                    // so 255 becomes -1.
                                    values[i] = (sbyte)tempValues[i];
                                }
                                node.Value = values;
                            }
                        }
                    }
                    else
                    {
                        // Scalars read one register and apply the same narrowing casts as the
                        // array branch. Each type boxes a different CLR type, and Write later
                        // unboxes with exactly that type.
                        if (node.DataType == DataType.Int16)
                        {
                            node.Value =(short) (node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, 1)[0]
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 1)[0]);
                        }
                        else if (node.DataType == DataType.UInt16)
                        {
                            node.Value = (ushort)(node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, 1)[0]
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 1)[0]);
                        }
                        else if (node.DataType == DataType.Byte)
                        {
                            node.Value = (byte)(node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, 1)[0]
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 1)[0]);
                        }
                        else if (node.DataType == DataType.SByte)
                        {
                            node.Value = (sbyte)(node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, 1)[0]
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 1)[0]);
                        }
                    }
                }
                else if(node.DataType == DataType.Float || node.DataType == DataType.Int32 || node.DataType == DataType.UInt32)
                {
                    if(!node.IsArrary)
                    {
                        // A 32-bit scalar spans two consecutive registers read directly from the
                        // client; the ConvertRegisters helpers combine the two words in the
                        // configured register order.
                        var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                            ? this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier, 2)
                            : this.modbusClient.ReadInputRegisters(node.NumericIdentifier,2);
                        if(node.DataType == DataType.Float)
                        {
                            node.Value = ConvertRegistersToFloat(tempValues, this.registerOrder);
                        }
                        else if(node.DataType == DataType.Int32)
                        {
                            node.Value = ConvertRegistersToInt(tempValues, this.registerOrder);
                        }
                        else if(node.DataType == DataType.UInt32)
                        {
                            // The signed result is reinterpreted as unsigned; in an unchecked
                            // context -1 becomes 4294967295.
                            node.Value = (uint)ConvertRegistersToInt(tempValues, this.registerOrder);
                        }
                    }
                    else
                    {
                        // Arrays read two registers per element, so 3 floats need 6 registers
                        // starting at NumericIdentifier.
                        var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                            ? ReadHoldingRegisters(node.NumericIdentifier, 2 * node.ArraryLength)
                            : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 2 * node.ArraryLength);
                        if (node.DataType == DataType.Float)
                        {
                            var values = new float[node.ArraryLength];
                            for (int i = 0;i < node.ArraryLength; i++)
                            {
                                // Element i takes registers 2i and 2i+1; the third element (i = 2)
                                // uses indexes 4 and 5 of the read buffer.
                                int[] temps = { tempValues[2 * i], tempValues[2 * i + 1] };
                                values[i] = ConvertRegistersToFloat(temps, this.registerOrder);
                            }
                            node.Value = values;
                        }
                        else if(node.DataType == DataType.Int32)
                        {
                            int[] values = new int[node.ArraryLength];
                            for (int i = 0; i < node.ArraryLength; i++)
                            {
                                int[] temps = { tempValues[2 * i], tempValues[2 * i + 1] };
                                values[i] = ConvertRegistersToInt(temps, this.registerOrder);
                            }
                            node.Value = values;
                        }
                        else if (node.DataType == DataType.UInt32)
                        {
                            uint[] values = new uint[node.ArraryLength];
                            for (int i = 0; i < node.ArraryLength; i++)
                            {
                                int[] temps = { tempValues[2 * i], tempValues[2 * i + 1] };
                                values[i] = (uint)ConvertRegistersToInt(temps, this.registerOrder);
                            }
                            node.Value = values;
                        }
                    }
                }
                else if(node.DataType == DataType.Double  || node.DataType == DataType.Int64 || node.DataType == DataType.UInt64)
                {
                    // 64-bit values span four consecutive registers, decoded with the same
                    // register order as 32-bit values.
                    if (node.DataType == DataType.Double)
                    {
                        if (!node.IsArrary)
                        {
                            var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier, 4)
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 4);
                            node.Value = ConvertRegistersToDouble(tempValues, this.registerOrder);
                        }
                        else
                        {
                            // Double arrays read 4*ArraryLength registers; for holding registers
                            // the helper splits the read, so 40 doubles (160 registers) are
                            // fetched as 123 + 37.
                            var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, 4 * node.ArraryLength)
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 4 * node.ArraryLength);
                            double[] values = new double[node.ArraryLength];
                            for (int i = 0; i < node.ArraryLength; i++)
                            {
                                // Element i uses registers 4i to 4i+3; for i = 2 that is indexes 8
                                // to 11.
                                int[] temps = {
                                    tempValues[4 * i],
                                    tempValues[4 * i + 1],
                                    tempValues[4 * i +2],
                                    tempValues[4 * i +3]
                                };
                                values[i] = ConvertRegistersToDouble(temps, this.registerOrder);
                            }
                            node.Value = values;
                        }
                    }
                    else if (node.DataType == DataType.Int64 || node.DataType == DataType.UInt64)
                    {
                        if (!node.IsArrary)
                        {
                            var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier, 4)
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 4);
                            if (node.DataType == DataType.Int64)
                            {
                                node.Value = ConvertRegistersToLong(tempValues, this.registerOrder);
                            }
                            else if (node.DataType == DataType.UInt64)
                            {
                                // The signed 64-bit result is reinterpreted as ulong, so -1 reads
                                // back as 18446744073709551615 in an unchecked context.
                                node.Value = (ulong)ConvertRegistersToLong(tempValues, this.registerOrder);
                            }
                        }
                        else
                        {
                            var tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, 4 * node.ArraryLength)
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, 4 * node.ArraryLength);
                            if (node.DataType == DataType.Int64)
                            {
                                long[] values = new long[node.ArraryLength];
                                for (int i = 0; i < node.ArraryLength; i++)
                                {
                                    int[] temps = {
                                        tempValues[4 * i],
                                        tempValues[4 * i + 1],
                                        tempValues[4 * i +2],
                                        tempValues[4 * i +3]
                                    };
                                    values[i] = ConvertRegistersToLong(temps, this.registerOrder);
                                }
                                node.Value = values;
                            }
                            else if (node.DataType == DataType.UInt64)
                            {
                                ulong[] values = new ulong[node.ArraryLength];
                                for (int i = 0; i < node.ArraryLength; i++)
                                {
                                    int[] temps = {
                                        tempValues[4 * i],
                                        tempValues[4 * i + 1],
                                        tempValues[4 * i +2],
                                        tempValues[4 * i +3]
                                    };
                                    // Same four-register slice per element as Int64, followed by
                                    // the unsigned reinterpretation.
                                    values[i] = (ulong)ConvertRegistersToLong(temps, this.registerOrder);
                                }
                                node.Value = values;
                            }
                        }
                    }
                    
                }
                else if(node.DataType == DataType.String)
                {
                    // Strings hold two characters per register, so StringLength characters need
                    // StringLength / 2 + StringLength % 2 registers.
                    if (!node.IsArrary)
                    {
                        // For StringLength 5 this reads 5 / 2 + 1 = 3 registers and requests 5 + 1
                        // = 6 characters, which is every byte of those three registers, starting
                        // at offset 0.
                        var tempValue = ConvertRegistersToString(
                            node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                            ? this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier, node.StringLength / 2 + node.StringLength % 2)
                            : this.modbusClient.ReadInputRegisters(node.NumericIdentifier,node.StringLength / 2 + node.StringLength % 2),
                            0, node.StringLength + node.StringLength % 2);
                        // Everything from the first NUL onward is dropped, which trims the padding
                        // Write adds and any shorter stored text.
                        var index = tempValue.IndexOf('\0');
                        if (index >= 0)
                        {
                            tempValue = tempValue.Substring(0, index);
                        }
                        node.Value = tempValue;
                    }
                    else
                    {
                        // Each element occupies the same rounded-up register count, so element
                        // boundaries fall on register boundaries; Write pads odd lengths with one
                        // NUL for the same reason.
                        int singleLength = node.StringLength / 2 + node.StringLength % 2;
                        int tempLength = singleLength * node.ArraryLength;

                        int[] tempValues;
                        // Large string arrays are read in requests of 120 registers, not through
                        // the 123-register helper.
                        if(tempLength > 120)
                        {
                            IList<int> tempIntValues = new List<int>();
                            // The number of requests, rounded up. StringLength 10 with 30 elements
                            // gives singleLength 5 and tempLength 150, so there are two requests:
                            // 120 registers, then 30 at NumericIdentifier + 120.
                            int length = tempLength % 120 > 0 ? tempLength / 120 + 1 : tempLength / 120;
                            for(int i = 0; i < length; i++)
                            {
                                // Only the last request is shortened, and only when the total is
                                // not a multiple of 120; 240 registers give two full requests.
                                if(i == length - 1 && tempLength % 120 > 0)
                                {
                                    foreach(var v in(node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                    ? this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier + i*120, tempLength % 120)
                                    : this.modbusClient.ReadInputRegisters(node.NumericIdentifier + i*120, tempLength % 120)))
                                    {
                                        tempIntValues.Add(v);
                                    }
                                }
                                else
                                {
                                    foreach (var v in (node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                    ? this.modbusClient.ReadHoldingRegisters(node.NumericIdentifier + i * 120, 120)
                                    : this.modbusClient.ReadInputRegisters(node.NumericIdentifier + i * 120, 120)))
                                    {
                                        tempIntValues.Add(v);
                                    }
                                }
                            }

                            // Chunks are appended in address order, so the flattened buffer can be
                            // indexed as if one request had read it.
                            tempValues = tempIntValues.ToArray();
                        }
                        else
                        {
                            tempValues = node.ModbusRegisterType == ModbusRegisterType.HoldingRegister
                                ? ReadHoldingRegisters(node.NumericIdentifier, tempLength)
                                : this.modbusClient.ReadInputRegisters(node.NumericIdentifier, tempLength);
                        }
                        string[] values = new string[node.ArraryLength];
                        for (int i = 0; i < node.ArraryLength; i++)
                        {
                            // Element i starts at register singleLength*i. With singleLength 5,
                            // element 3 starts at register 15, reads 10 characters and is then cut
                            // at its first NUL.
                            var tempValue = ConvertRegistersToString(tempValues, singleLength * i, node.StringLength + node.StringLength % 2);
                            var index = tempValue.IndexOf('\0');
                            if (index >= 0)
                            {
                                tempValue = tempValue.Substring(0, index);
                            }
                            values[i] = tempValue;
                        }
                        node.Value = values;
                    }
                }
            }
        }

        /// <summary>
        /// 监听节点
        /// </summary>
        /// <param name="nodes">节点集合</param>
        public void ReceiveNotifications(List<Node> nodes)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 写入节点值
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="node">节点</param>
        /// <param name="value">值</param>
        public void Write<T>(Node node, T value)
        {
            // Write follows ReadValue's dispatch and register layouts. value is unboxed through
            // object to the exact CLR type the DataType implies, so a mismatch, such as an int for
            // an Int16 node or a List for an array node, throws InvalidCastException. Register
            // types not listed below write nothing.
            if(node.ModbusRegisterType == ModbusRegisterType.Coil)
            {
                if(node.DataType == DataType.Boolean)
                {
                    if (!node.IsArrary)
                    {
                        // A scalar goes out as a single-coil write; an array goes out as one
                        // multiple-coil request sized by the supplied array, not by ArraryLength.
                        var bol = (bool)(object)value;
                        this.modbusClient.WriteSingleCoil(node.NumericIdentifier, bol);
                    }
                    else
                    {
                        var bols = (bool[])(object)value;
                        this.modbusClient.WriteMultipleCoils(node.NumericIdentifier, bols);
                    }
                }
                else
                {
                    // Coils accept only Boolean nodes; other types fail here before anything is
                    // sent.
                    throw new Exception("线圈寄存器只支持布尔值写入");
                }
            }
            else if(node.ModbusRegisterType == ModbusRegisterType.DiscreteInput || node.ModbusRegisterType == ModbusRegisterType.InputRegister)
            {
                // These two register types are read-only in Modbus, so the write is refused before
                // any request is made.
                throw new Exception("离散输入寄存器和输入寄存器只支持读取操作");
            }
            else if(node.ModbusRegisterType == ModbusRegisterType.HoldingRegister)
            {
                if(node.DataType == DataType.Boolean)
                {
                    if(node.IsArrary)
                    {
                        // Same ceiling division as in ReadValue: 20 flags need 2 registers.
                        int length = node.ArraryLength % 16 > 0 ? node.ArraryLength / 16 + 1 : node.ArraryLength / 16;
                        int[] datas = new int[length];
                        bool[] tempbools = new bool[length * 16];
                        bool[] bools = (bool[])(object)value;
                        // The copy stops at the shorter of the two lengths. Flags beyond length*16
                        // are ignored, and missing flags stay false, so unused trailing bits are
                        // written as 0.
                        for (int i = 0; i < tempbools.Length && i < bools.Length; i++)
                        {
                            tempbools[i] = bools[i];
                        }
                        // k walks the flat flag buffer while i and j walk registers and bits, so
                        // flag k ends up in bit k % 16 of register k / 16.
                        int k = 0;
                        for (int i = 0; i < datas.Length; i++)
                        {
                            for (int j = 0; j < 16; j++)
                            {
                                if (tempbools[k])
                                {
                                    // Setting bit j for flag k mirrors the unpacking in ReadValue,
                                    // lowest bit first.
                                    datas[i] = datas[i] | (1 << j);
                                }
                                k++;
                            }
                        }

                        // Sent as one request, not through the chunked helper.
                        this.modbusClient.WriteMultipleRegisters(node.NumericIdentifier, datas);
                    }
                    else
                    {
                        // A scalar Boolean overwrites the whole register with 1 or 0, clearing its
                        // other 15 bits.
                        int single = (bool)(object)value == true ? 1 : 0;
                        this.modbusClient.WriteSingleRegister(node.NumericIdentifier, single);
                    }
                }
                else if(node.DataType == DataType.Int16 || node.DataType == DataType.UInt16 || node .DataType == DataType.SByte|| node.DataType == DataType.Byte)
                {
                    if (node.IsArrary)
                    {
                        // Each element is widened to int without loss, one register per element,
                        // and the result is sent through the chunked helper.
                        var boxValue = (object)value;
                        int[] datas = null;
                        if (node.DataType == DataType.Int16)
                        {
                            short[] values = (short[])boxValue;
                            datas = new int[values.Length];
                            for(int i = 0; i < values.Length; i++)
                            {
                                datas[i] = values[i];
                            }
                        }
                        else if(node.DataType == DataType.UInt16)
                        {
                            ushort[] values = (ushort[])boxValue;
                            datas = new int[values.Length];
                            for (int i = 0; i < values.Length; i++)
                            {
                                datas[i] = values[i];
                            }
                        }
                        else if(node.DataType == DataType.Byte)
                        {
                            byte[] values = (byte[])boxValue;
                            datas = new int[values.Length];
                            for (int i = 0; i < values.Length; i++)
                            {
                                datas[i] = values[i];
                            }
                        }
                        else if (node.DataType == DataType.SByte)
                        {
                            sbyte[] values = (sbyte[])boxValue;
                            datas = new int[values.Length];
                            for (int i = 0; i < values.Length; i++)
                            {
                                datas[i] = values[i];
                            }
                        }
                        // The length of the supplied array, not ArraryLength, decides how many
                        // registers are written.
                        WriteHoldingRegisters(node, datas);
                    }
                    else
                    {
                        // value must be boxed as exactly short, ushort, byte or sbyte to match the
                        // DataType; it is then widened to int for the single-register write.
                        var boxValue = (object)value;
                        if (node.DataType == DataType.Int16)
                        {
                            this.modbusClient.WriteSingleRegister(node.NumericIdentifier, (short)boxValue);
                        }
                        else if(node.DataType == DataType.UInt16)
                        {
                            this.modbusClient.WriteSingleRegister(node.NumericIdentifier, (ushort)boxValue);
                        }
                        else if(node.DataType == DataType.Byte)
                        {
                            this.modbusClient.WriteSingleRegister(node.NumericIdentifier, (byte)boxValue);
                        }
                        else if (node.DataType == DataType.SByte)
                        {
                            this.modbusClient.WriteSingleRegister(node.NumericIdentifier, (sbyte)boxValue);
                        }
                    }
                }
                else if(node.DataType == DataType.Float || node.DataType == DataType.Int32 || node.DataType == DataType.UInt32)
                {
                    if(node.DataType == DataType.Float)
                    {
                        int[] datas;
                        if (!node.IsArrary)
                        {
                            // A float becomes two registers ordered by registerOrder, the inverse
                            // of the ConvertRegistersToFloat call in ReadValue.
                            datas = ConvertFloatToRegisters((float)(object)value, this.registerOrder);
                        }
                        else
                        {
                            // Arrays are flattened element by element at two registers each, so
                            // element i lands at offsets 2i and 2i+1, as ReadValue expects.
                            IList<int> tempIntValues = new List<int>();
                            foreach (var v in (float[])(object)value)
                            {
                                foreach (var k in ConvertFloatToRegisters(v, this.registerOrder))
                                {
                                    tempIntValues.Add(k);
                                }
                            }
                            datas = tempIntValues.ToArray();
                        }
                        // The helper splits the payload into requests of at most 123 registers; 61
                        // floats (122 registers) fit in one request, and 62 need two.
                        WriteHoldingRegisters(node, datas);
                    }
                    else if(node.DataType == DataType.Int32 || node.DataType == DataType.UInt32)
                    {
                        int[] datas;
                        { 
                            if(!node.IsArrary)
                            {
                                var tempValue = (object)value;
                                if (node.DataType == DataType.Int32)
                                {
                                    datas = ConvertIntToRegisters((int)tempValue, this.registerOrder);
                                }
                                else
                                {
                                    // The uint is reinterpreted as int before conversion, so
                                    // 4294967295 is sent as -1, whose two register words carry the
                                    // same bits.
                                    datas = ConvertIntToRegisters((int)(uint)tempValue, this.registerOrder);
                                }
                            }
                            else
                            {
                                if(node.DataType == DataType.Int32)
                                {
                                    IList<int> tempIntValues = new List<int>();
                                    foreach(var v in (int[])(object)value)
                                    {
                                        foreach(var k in ConvertIntToRegisters(v, this.registerOrder))
                                        {
                                            tempIntValues.Add(k);
                                        }
                                    }
                                    datas = tempIntValues.ToArray();
                                }
                                else
                                {
                                    IList<int> tempIntValues = new List<int>();
                                    foreach (var v in (uint[])(object)value)
                                    {
                                        // Same bit-preserving cast for each element.
                                        foreach (var k in ConvertIntToRegisters((int)v, this.registerOrder))
                                        {
                                            tempIntValues.Add(k);
                                        }
                                    }
                                    datas = tempIntValues.ToArray();
                                }
                            }
                        }
                        WriteHoldingRegisters(node, datas);
                    }

                }
                else if(node.DataType == DataType.Double || node.DataType == DataType.Int64 || node.DataType == DataType.UInt64)
                {
                    if(node.DataType == DataType.Double)
                    {
                        int[] datas;
                        if (!node.IsArrary)
                        {
                            // A double becomes four registers; arrays concatenate four registers
                            // per element.
                            datas = ConvertDoubleToRegisters((double)(object)value, this.registerOrder);
                        }
                        else
                        {
                            IList<int> tempIntValues = new List<int>();
                            foreach (var v in (double[])(object)value)
                            {
                                foreach (var k in ConvertDoubleToRegisters(v, this.registerOrder))
                                {
                                    tempIntValues.Add(k);
                                }
                            }
                            datas = tempIntValues.ToArray();
                        }
                        // 31 doubles (124 registers) already exceed one request and are sent as
                        // 123 + 1.
                        WriteHoldingRegisters(node, datas);
                    }
                    else if(node.DataType == DataType.Int64 || node.DataType == DataType.UInt64)
                    {
                        int[] datas;
                        {
                            if (!node.IsArrary)
                            {
                                var tempValue = (object)value;
                                if (node.DataType == DataType.Int64)
                                {
                                    datas = ConvertLongToRegisters((long)tempValue, this.registerOrder);
                                }
                                else
                                {
                                    // Reinterpreting the ulong as long keeps all 64 bits, so the
                                    // registers carry the unsigned value unchanged.
                                    datas = ConvertLongToRegisters((long)(ulong)tempValue, this.registerOrder);
                                }
                            }
                            else
                            {
                                if (node.DataType == DataType.Int64)
                                {
                                    IList<int> tempIntValues = new List<int>();
                                    foreach (var v in (long[])(object)value)
                                    {
                                        foreach (var k in ConvertLongToRegisters(v, this.registerOrder))
                                        {
                                            tempIntValues.Add(k);
                                        }
                                    }
                                    datas = tempIntValues.ToArray();
                                }
                                else
                                {
                                    IList<int> tempIntValues = new List<int>();
                                    foreach (var v in (ulong[])(object)value)
                                    {
                                        foreach (var k in ConvertLongToRegisters((long)v, this.registerOrder))
                                        {
                                            tempIntValues.Add(k);
                                        }
                                    }
                                    datas = tempIntValues.ToArray();
                                }
                            }
                        }
                        WriteHoldingRegisters(node, datas);
                    }
                }
                else if(node.DataType == DataType.String)
                {
                    // Strings are padded with NUL up to StringLength and truncated beyond it, so
                    // every element has a fixed size; a null string throws NullReferenceException
                    // at PadRight.
                    var boxValue = (object)value;
                    string tempValue = "";
                    if (!node.IsArrary)
                    {
                        tempValue = (string)boxValue;
                        // For StringLength 5, "AB" becomes "AB" followed by three NULs, and
                        // "ABCDEFG" is cut to "ABCDE".
                        tempValue = tempValue.PadRight(node.StringLength, '\0');
                        tempValue = tempValue.Length > node.StringLength ? tempValue.Substring(0, node.StringLength) : tempValue;
                    }
                    else
                    {
                        var values = (string[])boxValue;
                        // A null or empty array leaves tempValue as the empty string.
                        if (values != null && values.Length > 0)
                        {
                            foreach(var v in values)
                            {
                                string tempStr = v;
                                tempStr = tempStr.PadRight(node.StringLength, '\0');
                                tempStr = tempStr.Length > node.StringLength ? tempStr.Substring(0, node.StringLength) : tempStr;
                                // An odd StringLength gets one extra NUL so each element spans
                                // exactly singleLength registers; StringLength 5 yields 6
                                // characters, or 3 registers per element.
                                if (node.StringLength % 2 > 0)
                                {
                                    tempStr += "\0";
                                }
                                tempValue += tempStr;
                            }
                        }
                    }
                    // ConvertStringToRegisters packs the characters two per register.
                    var datas = ConvertStringToRegisters(tempValue);

                    // The whole string payload goes out in one request from NumericIdentifier,
                    // without the 123-register split used for numeric arrays.
                    this.modbusClient.WriteMultipleRegisters(node.NumericIdentifier, datas);
                }
            }
        }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public int ReconnectTime
        {
            // Plain get and set over _reconnectTime, with no validation.
            get { return this._reconnectTime; }
            set { this._reconnectTime = value; }
        }

        /// <summary>
        /// 保持寄存器写入
        /// </summary>
        /// <param name="node">节点</param>
        /// <param name="datas">数据</param>
        private void WriteHoldingRegisters(Node node, int[] datas)
        {
            // Payloads of up to 123 registers go out in one request. Larger ones are split into
            // consecutive requests whose start address advances by 123 each time.
            if (datas.Length > 123)
            {
                // temps is reused for every full chunk; each Array.Copy overwrites all 123 entries
                // before the write.
                int[] temps = new int[123];
                // time is the size of the shorter last chunk. 300 registers give 300 % 123 = 54
                // and three requests: 123 at the start, 123 at +123, and 54 at +246.
                int time = datas.Length % 123;
                int length = time == 0 ? datas.Length / 123 : datas.Length / 123 + 1;
                for (int i = 0; i < length; i++)
                {
                    // Only the last chunk can be short, and only when the total is not a multiple
                    // of 123; 246 registers give two full chunks.
                    if (time > 0 && i == length - 1)
                    {
                        int[] value = new int[time];
                        Array.Copy(datas, i * 123, value, 0, time);
                        this.modbusClient.WriteMultipleRegisters(node.NumericIdentifier + i * 123, value);
                    }
                    else
                    {
                        Array.Copy(datas, i * 123, temps, 0, 123);
                        this.modbusClient.WriteMultipleRegisters(node.NumericIdentifier + i * 123, temps);
                    }
                }
            }
            else
            {
                this.modbusClient.WriteMultipleRegisters(node.NumericIdentifier, datas);
            }
        }

        /// <summary>
        /// 保持寄存器读取
        /// </summary>
        /// <param name="numericIdentifier">数值标识符</param>
        /// <param name="length">数据长度</param>
        private int[] ReadHoldingRegisters(int numericIdentifier,int length)
        {
            // Same chunking as WriteHoldingRegisters: a read of more than 123 registers is split,
            // and each chunk is copied into one result array at the offset it came from.
            if (length > 123)
            {
                int[] datas = new int[length];
                int time = length % 123;
                // For 300 registers, 300 % 123 = 54, so count = 3, filling result indexes 0 to
                // 122, 123 to 245 and 246 to 299.
                int count = time == 0 ? length / 123 : length / 123 + 1;
                for (int i = 0; i < count; i++)
                {
                    if (time > 0 && i == count - 1)
                    {
                        Array.Copy(
                            this.modbusClient.ReadHoldingRegisters(numericIdentifier + i * 123, time),
                            0, datas, i * 123,time);
                    }
                    else
                    {
                        Array.Copy(
                            this.modbusClient.ReadHoldingRegisters(numericIdentifier + i * 123, 123),
                            0, datas, i * 123, 123);
                    }
                }
                return datas;
            }
            else
            {
                // Reads of 123 registers or fewer are a single request, and the client's array is
                // returned as it is.
                return this.modbusClient.ReadHoldingRegisters(numericIdentifier, length);
            }
        }

        /// <summary>
        /// 读取节点值
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="stringIdentifier">字符串标识符</param>
        /// <param name="args">参数</param>
        /// <returns>节点值</returns>
        public T ReadValue<T>(string stringIdentifier, int[] args)
        {
            throw new NotImplementedException();
        }
    }
}
