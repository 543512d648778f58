// Replacement for the EasyModbus library, which no package registry here serves. Written from what
// ModbusCommunicationClient calls, not from the library's source: a Modbus client over TCP (MBAP
// header), UDP (one MBAP frame per datagram) and a serial port (RTU with CRC-16), function codes
// 1, 2, 3, 4, 5, 6, 15 and 16, and the register conversions. A Modbus exception reply throws; a broken
// or silent connection closes the client, so Connected turns false until Connect is called again.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace EasyModbus
{
    /// <summary>
    /// This stub checks no address or quantity ranges, unlike EasyModbus, which throws
    /// ArgumentException for out-of-range requests before sending.
    /// </summary>
    public class ModbusClient
    {
        /// <summary>
        /// 32/64 位数值的寄存器顺序：LowHigh 第一个寄存器为低字，HighLow 第一个寄存器为高字
        /// </summary>
        public enum RegisterOrder
        {
            LowHigh = 0,
            HighLow = 1
        }

        private const int Timeout = 1000;
        private readonly object sync = new object();
        private readonly string ipAddress;
        private readonly int port;
        private readonly string serialPortName;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private UdpClient udpClient;
        private SerialPort serialPort;
        private ushort transactionId;

        public ModbusClient(string ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public ModbusClient(string serialPort)
        {
            this.serialPortName = serialPort;
        }

        public bool UDPFlag { get; set; }

        public byte UnitIdentifier { get; set; } = 1;

        public int Baudrate { get; set; } = 9600;

        public Parity Parity { get; set; } = Parity.Even;

        public StopBits StopBits { get; set; } = StopBits.One;

        public bool Connected { get; private set; }

        public void Connect()
        {
            lock (sync)
            {
                Close();
                if (serialPortName != null)
                {
                    serialPort = new SerialPort(serialPortName, Baudrate, Parity, 8, StopBits) { ReadTimeout = Timeout, WriteTimeout = Timeout };
                    serialPort.Open();
                }
                else if (UDPFlag)
                {
                    udpClient = new UdpClient();
                    udpClient.Client.ReceiveTimeout = Timeout;
                    udpClient.Connect(ipAddress, port);
                }
                else
                {
                    tcpClient = new TcpClient { NoDelay = true, ReceiveTimeout = Timeout, SendTimeout = Timeout };
                    if (!tcpClient.ConnectAsync(ipAddress, port).Wait(Timeout))
                    {
                        tcpClient.Close();
                        throw new TimeoutException("连接 " + ipAddress + ":" + port + " 超时");
                    }
                    stream = tcpClient.GetStream();
                }
                Connected = true;
            }
        }

        public void Disconnect()
        {
            lock (sync)
            {
                Close();
            }
        }

        private void Close()
        {
            Connected = false;
            stream?.Dispose();
            tcpClient?.Close();
            udpClient?.Close();
            serialPort?.Close();
            stream = null;
            tcpClient = null;
            udpClient = null;
            serialPort = null;
        }

        public bool[] ReadCoils(int startingAddress, int quantity)
        {
            return ReadBits(1, startingAddress, quantity);
        }

        public bool[] ReadDiscreteInputs(int startingAddress, int quantity)
        {
            return ReadBits(2, startingAddress, quantity);
        }

        /// <summary>
        /// 读线圈（功能码1）或离散输入（功能码2）
        /// </summary>
        private bool[] ReadBits(byte functionCode, int startingAddress, int quantity)
        {
            byte[] data = Request(functionCode, Words(startingAddress, quantity));
            bool[] values = new bool[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = ((data[1 + i / 8] >> (i % 8)) & 1) == 1;
            }
            return values;
        }

        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            return ToRegisters(Request(3, Words(startingAddress, quantity)), quantity);
        }

        public int[] ReadInputRegisters(int startingAddress, int quantity)
        {
            return ToRegisters(Request(4, Words(startingAddress, quantity)), quantity);
        }

        public void WriteSingleCoil(int startingAddress, bool value)
        {
            Request(5, Words(startingAddress, value ? 0xFF00 : 0));
        }

        public void WriteSingleRegister(int startingAddress, int value)
        {
            Request(6, Words(startingAddress, value));
        }

        public void WriteMultipleCoils(int startingAddress, bool[] values)
        {
            byte[] bits = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i])
                {
                    bits[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            Request(15, Concat(Words(startingAddress, values.Length), new[] { (byte)bits.Length }, bits));
        }

        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            Request(16, Concat(Words(startingAddress, values.Length), new[] { (byte)(values.Length * 2) }, Words(values)));
        }

        /// <summary>
        /// 发送一个请求并返回应答的数据部分（功能码之后的字节）
        /// </summary>
        private byte[] Request(byte function, byte[] data)
        {
            lock (sync)
            {
                if (!Connected)
                {
                    // This stub throws IOException when not connected, where EasyModbus throws its
                    // own ConnectionException.
                    throw new IOException("Modbus 未连接");
                }
                byte[] pdu;
                try
                {
                    pdu = serialPort != null ? ExchangeRtu(function, data) : ExchangeIp(function, data);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is TimeoutException || ex is ObjectDisposedException)
                {
                    Close();
                    throw;
                }
                if (pdu[0] == (function | 0x80))
                {
                    // This stub throws a plain Exception for every exception code, where
                    // EasyModbus throws its own exception types, such as
                    // FunctionCodeNotSupportedException.
                    throw new Exception("Modbus异常应答：功能码 " + function + "，异常码 " + pdu[1]);
                }
                if (pdu[0] != function)
                {
                    throw new IOException("Modbus应答的功能码不符：" + pdu[0]);
                }
                byte[] result = new byte[pdu.Length - 1];
                Array.Copy(pdu, 1, result, 0, result.Length);
                return result;
            }
        }

        private byte[] ExchangeIp(byte function, byte[] data)
        {
            transactionId++;
            byte[] frame = Concat(Words(transactionId, 0, data.Length + 2), new[] { UnitIdentifier, function }, data);
            byte[] reply;
            if (udpClient != null)
            {
                udpClient.Send(frame, frame.Length);
                var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                reply = udpClient.Receive(ref remote);
            }
            else
            {
                stream.Write(frame, 0, frame.Length);
                byte[] header = ReadExactly(stream.Read, 7);
                byte[] body = ReadExactly(stream.Read, ((header[4] << 8) | header[5]) - 1);
                reply = Concat(header, body);
            }
            if (reply.Length < 9 || ((reply[0] << 8) | reply[1]) != transactionId)
            {
                throw new IOException("Modbus应答的事务号不符");
            }
            byte[] pdu = new byte[reply.Length - 7];
            Array.Copy(reply, 7, pdu, 0, pdu.Length);
            return pdu;
        }

        private byte[] ExchangeRtu(byte function, byte[] data)
        {
            byte[] frame = Concat(new[] { UnitIdentifier, function }, data);
            frame = Concat(frame, Crc(frame, frame.Length));
            serialPort.DiscardInBuffer();
            serialPort.Write(frame, 0, frame.Length);
            byte[] head = ReadExactly(serialPort.Read, 3);
            int rest;
            if ((head[1] & 0x80) != 0)
            {
                rest = 2;
            }
            else if (head[1] <= 4)
            {
                rest = head[2] + 2;
            }
            else
            {
                rest = 5;
            }
            byte[] reply = Concat(head, ReadExactly(serialPort.Read, rest));
            byte[] crc = Crc(reply, reply.Length - 2);
            if (crc[0] != reply[reply.Length - 2] || crc[1] != reply[reply.Length - 1])
            {
                throw new IOException("Modbus RTU 应答的CRC校验错误");
            }
            byte[] pdu = new byte[reply.Length - 3];
            Array.Copy(reply, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        private static byte[] ReadExactly(Func<byte[], int, int, int> read, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = read(buffer, offset, count - offset);
                if (n <= 0)
                {
                    throw new IOException("连接已被对方关闭");
                }
                offset += n;
            }
            return buffer;
        }

        private static byte[] Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        private static int[] ToRegisters(byte[] data, int quantity)
        {
            int[] values = new int[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = (data[1 + 2 * i] << 8) | data[2 + 2 * i];
            }
            return values;
        }

        private static byte[] Words(params int[] values)
        {
            byte[] bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[2 * i] = (byte)(values[i] >> 8);
                bytes[2 * i + 1] = (byte)values[i];
            }
            return bytes;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (var part in parts)
            {
                all.Write(part, 0, part.Length);
            }
            return all.ToArray();
        }

        /// <summary>
        /// 把 count 个寄存器（按 registerOrder）拼成一个 16*count 位的整数
        /// </summary>
        private static long Combine(int[] registers, int count, RegisterOrder registerOrder)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
            {
                int word = registerOrder == RegisterOrder.HighLow ? registers[i] : registers[count - 1 - i];
                value = (value << 16) | (ushort)word;
            }
            return value;
        }

        private static int[] Split(long value, int count, RegisterOrder registerOrder)
        {
            int[] registers = new int[count];
            for (int i = 0; i < count; i++)
            {
                int word = (ushort)(value >> (16 * i));
                registers[registerOrder == RegisterOrder.HighLow ? count - 1 - i : i] = word;
            }
            return registers;
        }

        public static int ConvertRegistersToInt(int[] registers, RegisterOrder registerOrder)
        {
            return (int)Combine(registers, 2, registerOrder);
        }

        public static float ConvertRegistersToFloat(int[] registers, RegisterOrder registerOrder)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(ConvertRegistersToInt(registers, registerOrder)), 0);
        }

        public static long ConvertRegistersToLong(int[] registers, RegisterOrder registerOrder)
        {
            return Combine(registers, 4, registerOrder);
        }

        public static double ConvertRegistersToDouble(int[] registers, RegisterOrder registerOrder)
        {
            return BitConverter.Int64BitsToDouble(ConvertRegistersToLong(registers, registerOrder));
        }

        public static int[] ConvertIntToRegisters(int value, RegisterOrder registerOrder)
        {
            return Split(value, 2, registerOrder);
        }

        public static int[] ConvertFloatToRegisters(float value, RegisterOrder registerOrder)
        {
            return ConvertIntToRegisters(BitConverter.ToInt32(BitConverter.GetBytes(value), 0), registerOrder);
        }

        public static int[] ConvertLongToRegisters(long value, RegisterOrder registerOrder)
        {
            return Split(value, 4, registerOrder);
        }

        public static int[] ConvertDoubleToRegisters(double value, RegisterOrder registerOrder)
        {
            return ConvertLongToRegisters(BitConverter.DoubleToInt64Bits(value), registerOrder);
        }

        /// <summary>
        /// 从 offset 个寄存器处取 stringLength 个字符，每个寄存器的高字节为前一个字符
        /// </summary>
        public static string ConvertRegistersToString(int[] registers, int offset, int stringLength)
        {
            // This stub takes the earlier character from each register's high byte, as ASCII;
            // EasyModbus takes it from the low byte, so strings come out in the opposite byte
            // order.
            byte[] bytes = new byte[stringLength];
            for (int i = 0; i < stringLength; i++)
            {
                int register = registers[offset + i / 2];
                bytes[i] = (byte)(i % 2 == 0 ? register >> 8 : register);
            }
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Writing differs the same way: this stub puts the earlier character in the high byte,
        /// where EasyModbus puts it in the low byte.
        /// </summary>
        public static int[] ConvertStringToRegisters(string stringToConvert)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(stringToConvert);
            int[] registers = new int[(bytes.Length + 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                registers[i / 2] |= i % 2 == 0 ? bytes[i] << 8 : bytes[i];
            }
            return registers;
        }
    }
}
