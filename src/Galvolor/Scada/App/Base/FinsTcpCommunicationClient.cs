/*
 * Reads and writes Omron PLC word memory over FINS/TCP, converting between PLC words and typed
 * node values. Connect opens the socket and does the FINS/TCP node-address handshake, storing the
 * two node numbers that every later command header carries. ReadValue and Write build an area,
 * address and length block with Address, sized by WordCount, and go through Command, which adds
 * the FINS header and sequence number, sends with Send and checks the reply from Receive. Decode
 * and Encode use the EasyModbus register conversions with the low word first. One lock serializes
 * the socket, the sequence number and reconnects; a transport failure closes the socket, and
 * Connected stays false until Connect runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using static EasyModbus.ModbusClient;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 欧姆龙PLC FINS/TCP 通讯客户端
    /// 地址为 节点.StringIdentifier：区域字母 + 字地址，例如 "D100"
    /// 字的排列与Modbus保持寄存器相同：多字数值低字在前，字符串每个字的高字节为前一个字符
    /// </summary>
    public class FinsTcpCommunicationClient : ICommunicationClient, IDisposable
    {
        /// <summary>
        /// 区域字母与FINS字区域代码
        /// </summary>
        private static readonly Dictionary<string, byte> areas = new Dictionary<string, byte>
        {
            { "D", 0x82 }, { "CIO", 0xB0 }, { "C", 0xB0 }, { "W", 0xB1 }, { "H", 0xB2 }, { "A", 0xB3 }
        };
        /// <summary>
        /// Taken by Connect, Dispose and Command, so one request's frame and reply never interleave
        /// with another's and sid cannot change between sending and checking.
        /// </summary>
        private readonly object sync = new object();
        private readonly string ip;
        private readonly int port;
        private TcpClient tcpClient;
        private NetworkStream stream;
        /// <summary>
        /// Set from the node-address reply in Connect; Command puts clientNode as the source node
        /// and serverNode as the destination node of every FINS header.
        /// </summary>
        private byte clientNode;
        private byte serverNode;
        /// <summary>
        /// Sequence number that the PLC echoes at reply[9]; as a byte it wraps from 255 to 0 in the
        /// default unchecked context.
        /// </summary>
        private byte sid;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <param name="port">端口</param>
        public FinsTcpCommunicationClient(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// 重连次数
        /// </summary>
        public int ReconnectTime { get; set; }

        /// <summary>
        /// 连接并向PLC申请节点地址
        /// </summary>
        public void Connect()
        {
            lock (sync)
            {
                // Closing first lets Connect serve as a reconnect: the old socket is dropped, and
                // Connected stays false until the handshake succeeds.
                Close();
                try
                {
                    tcpClient = new TcpClient { NoDelay = true, ReceiveTimeout = 1000, SendTimeout = 1000 };
                    // The socket timeouts do not cover connecting, so the connect task is bounded
                    // to one second here; a refused connection surfaces from Wait as an exception
                    // and reaches the catch below.
                    if (!tcpClient.ConnectAsync(ip, port).Wait(1000))
                    {
                        throw new IOException("连接 " + ip + ":" + port + " 超时");
                    }
                    stream = tcpClient.GetStream();
                    // FINS/TCP command 0 with client node 0 asks the PLC to assign one; Receive(1)
                    // requires reply command 1, whose payload holds the client node in its first
                    // four bytes and the server node in the next four, each in the lowest byte.
                    Send(0, new byte[4]);
                    byte[] reply = Receive(1);
                    clientNode = reply[3];
                    serverNode = reply[7];
                    Connected = true;
                }
                catch (Exception)
                {
                    // Drops the half-open socket so a failed handshake never leaves Connected
                    // true.
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// 资源Dispose
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                Close();
            }
        }

        /// <summary>
        /// 读取节点值
        /// </summary>
        /// <param name="node">节点</param>
        public void ReadValue(Node node)
        {
            int count = node.IsArrary ? node.ArraryLength : 1;
            int size = WordCount(node);
            // length is in PLC words. Boolean arrays pack 16 values per word, so 20 bools give
            // (20+15)/16 = 2 words. Other types use size words per value, so 3 floats give 2*3 = 6
            // words.
            int length = node.DataType == DataType.Boolean && node.IsArrary ? (count + 15) / 16 : size * count;
            // A memory area read with no data; the reply after the end code carries 2 bytes per
            // word.
            byte[] data = Command(0x01, Address(node, length), new byte[0]);
            int[] words = new int[length];
            for (int i = 0; i < length; i++)
            {
                // FINS sends each word high byte first, so bytes 0x12 0x34 become 0x1234.
                words[i] = (data[2 * i] << 8) | data[2 * i + 1];
            }
            // ElementType maps Float to float and every other DataType to the type named "System."
            // plus the member name.
            Array values = Array.CreateInstance(ElementType(node.DataType), count);
            for (int i = 0; i < count; i++)
            {
                // Boolean arrays take bit i%16 of word i/16, bit 0 first, so value 17 is bit 1 of
                // words[1]. Other values start at word i*size. A scalar Boolean goes through
                // Decode and uses only bit 0.
                values.SetValue(node.DataType == DataType.Boolean && node.IsArrary ? ((words[i / 16] >> (i % 16)) & 1) == 1 : Decode(node, words, i * size), i);
            }
            node.Value = node.IsArrary ? values : values.GetValue(0);
        }

        /// <summary>
        /// FINS不支持订阅
        /// </summary>
        /// <param name="nodes">节点集合</param>
        public void ReceiveNotifications(List<Node> nodes)
        {
            throw new NotSupportedException("FINS通讯不支持订阅");
        }

        /// <summary>
        /// 写入节点值，值的类型需与节点的数据类型一致（数组节点为对应的数组）
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="node">节点</param>
        /// <param name="value">值</param>
        public void Write<T>(Node node, T value)
        {
            var words = new List<int>();
            if (!node.IsArrary)
            {
                // Encode unboxes with exact casts, so value must be the node's own CLR type; an
                // int written to an Int16 node throws InvalidCastException.
                words.AddRange(Encode(node, value));
            }
            else if (node.DataType == DataType.Boolean)
            {
                bool[] bools = (bool[])(object)value;
                // Allocates zeroed words so the loop can OR bits in, using the same bit layout
                // that ReadValue unpacks.
                words.AddRange(new int[(bools.Length + 15) / 16]);
                for (int i = 0; i < bools.Length; i++)
                {
                    words[i / 16] |= bools[i] ? 1 << (i % 16) : 0;
                }
            }
            else
            {
                // Each element is encoded separately and the words appended, so element i starts
                // at word i*WordCount(node), as ReadValue expects.
                foreach (var item in (Array)(object)value)
                {
                    words.AddRange(Encode(node, item));
                }
            }
            // The casts keep the low 16 bits of each word, so negative Int16 values from Encode
            // still give the right two bytes.
            byte[] data = words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
            // The word count comes from the encoded data, so the length sent always matches the
            // payload.
            Command(0x02, Address(node, words.Count), data);
        }

        /// <summary>
        /// 一个值占用的字数
        /// </summary>
        private static int WordCount(Node node)
        {
            switch (node.DataType)
            {
                case DataType.Int32:
                case DataType.UInt32:
                case DataType.Float:
                    return 2;
                case DataType.Int64:
                case DataType.UInt64:
                case DataType.Double:
                    return 4;
                case DataType.String:
                    // Two characters per word, rounded up; StringLength 5 gives 3 words.
                    return (node.StringLength + 1) / 2;
                default:
                    return 1;
            }
        }

        private static Type ElementType(DataType dataType)
        {
            return dataType == DataType.Float ? typeof(float) : Type.GetType("System." + dataType);
        }

        /// <summary>
        /// 从 offset 处的字解出一个值
        /// </summary>
        private static object Decode(Node node, int[] words, int offset)
        {
            // For strings, all part.Length*2 characters are converted before the NUL cut below.
            int[] part = words.Skip(offset).Take(WordCount(node)).ToArray();
            switch (node.DataType)
            {
                case DataType.Boolean: return (part[0] & 1) == 1;
                case DataType.Int16: return (short)part[0];
                case DataType.UInt16: return (ushort)part[0];
                case DataType.Byte: return (byte)part[0];
                case DataType.SByte: return (sbyte)part[0];
                // LowHigh means the first word is the low half, so words 0x0001, 0x0002 give
                // 0x00020001 = 131073.
                case DataType.Int32: return ConvertRegistersToInt(part, RegisterOrder.LowHigh);
                // The unsigned cases reinterpret the signed bits, so a 0xFFFFFFFF pair reads as
                // 4294967295, not -1.
                case DataType.UInt32: return (uint)ConvertRegistersToInt(part, RegisterOrder.LowHigh);
                case DataType.Float: return ConvertRegistersToFloat(part, RegisterOrder.LowHigh);
                case DataType.Int64: return ConvertRegistersToLong(part, RegisterOrder.LowHigh);
                case DataType.UInt64: return (ulong)ConvertRegistersToLong(part, RegisterOrder.LowHigh);
                case DataType.Double: return ConvertRegistersToDouble(part, RegisterOrder.LowHigh);
                default:
                    // 字符串在第一个NUL处截断
                    string text = ConvertRegistersToString(part, 0, part.Length * 2);
                    int index = text.IndexOf('\0');
                    return index >= 0 ? text.Substring(0, index) : text;
            }
        }

        /// <summary>
        /// 把一个值编成字，字符串补NUL或截断到 StringLength 个字符
        /// </summary>
        private static int[] Encode(Node node, object value)
        {
            switch (node.DataType)
            {
                case DataType.Boolean: return new[] { (bool)value ? 1 : 0 };
                case DataType.Int16: return new int[] { (short)value };
                case DataType.UInt16: return new int[] { (ushort)value };
                case DataType.Byte: return new int[] { (byte)value };
                case DataType.SByte: return new int[] { (sbyte)value };
                case DataType.Int32: return ConvertIntToRegisters((int)value, RegisterOrder.LowHigh);
                case DataType.UInt32: return ConvertIntToRegisters((int)(uint)value, RegisterOrder.LowHigh);
                case DataType.Float: return ConvertFloatToRegisters((float)value, RegisterOrder.LowHigh);
                case DataType.Int64: return ConvertLongToRegisters((long)value, RegisterOrder.LowHigh);
                case DataType.UInt64: return ConvertLongToRegisters((long)(ulong)value, RegisterOrder.LowHigh);
                case DataType.Double: return ConvertDoubleToRegisters((double)value, RegisterOrder.LowHigh);
                default:
                    // With StringLength 5, "AB" becomes AB plus four NULs after word padding (3
                    // words), "ABCDEFG" becomes ABCDE plus one NUL, and null writes only NULs.
                    string text = ((string)value ?? "").PadRight(node.StringLength, '\0').Substring(0, node.StringLength);
                    return ConvertStringToRegisters(text.PadRight(WordCount(node) * 2, '\0'));
            }
        }

        /// <summary>
        /// 区域代码、起始字地址、位号(0)与字数，例如 "D100" 为 0x82 0x00 0x64 0x00
        /// </summary>
        private static byte[] Address(Node node, int length)
        {
            // Case and surrounding spaces are ignored. The leading letters pick the area, and the
            // rest must be a plain number from 0 to 65535, so "cio100" maps to 0xB0 word 100,
            // while "D100.01" or "X5" throws.
            string text = (node.StringIdentifier ?? "").Trim().ToUpperInvariant();
            string letters = new string(text.TakeWhile(char.IsLetter).ToArray());
            if (!areas.TryGetValue(letters, out byte area) || !ushort.TryParse(text.Substring(letters.Length), out ushort word))
            {
                throw new Exception("FINS地址无效：" + node.StringIdentifier);
            }
            // Only whole words are accessed, so the bit number is 0; "W12" with length 2 gives
            // 0xB1 0x00 0x0C 0x00 0x00 0x02.
            return new byte[] { area, (byte)(word >> 8), (byte)word, 0, (byte)(length >> 8), (byte)length };
        }

        /// <summary>
        /// 发送内存区读(0x0101)或写(0x0102)命令，返回结束码之后的数据
        /// </summary>
        private byte[] Command(byte subCommand, byte[] address, byte[] data)
        {
            lock (sync)
            {
                if (!Connected)
                {
                    throw new IOException("FINS未连接");
                }
                try
                {
                    sid++;
                    // A 10-byte FINS header with gateway count 2, followed by main request code
                    // 0x01 and the read or write sub code.
                    byte[] header = { 0x80, 0x00, 0x02, 0x00, serverNode, 0x00, 0x00, clientNode, 0x00, sid, 0x01, subCommand };
                    Send(2, header.Concat(address).Concat(data).ToArray());
                    byte[] reply = Receive(2);
                    // The reply's 10-byte header, two command bytes and two end-code bytes come
                    // before any data.
                    if (reply.Length < 14 || reply[9] != sid)
                    {
                        throw new IOException("FINS应答不完整或序号不符");
                    }
                    int endCode = (reply[12] << 8) | reply[13];
                    // A nonzero end code throws a plain Exception, which the filter below does not
                    // catch. The connection stays open, and the reply was read whole, so the
                    // stream stays aligned.
                    if (endCode != 0)
                    {
                        throw new Exception("FINS结束码错误：0x" + endCode.ToString("X4"));
                    }
                    return reply.Skip(14).ToArray();
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// 发送FINS/TCP帧："FINS"、长度、命令、错误码与数据
        /// </summary>
        private void Send(int command, byte[] payload)
        {
            // The length field counts the command and error-code fields plus the payload. The
            // error-code field is left as zero. The 4-byte handshake payload gives length 12 in a
            // 20-byte frame.
            byte[] frame = new byte[16 + payload.Length];
            frame[0] = (byte)'F';
            frame[1] = (byte)'I';
            frame[2] = (byte)'N';
            frame[3] = (byte)'S';
            PutInt(frame, 4, 8 + payload.Length);
            PutInt(frame, 8, command);
            payload.CopyTo(frame, 16);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// 接收一个FINS/TCP帧并返回其数据
        /// </summary>
        private byte[] Receive(int command)
        {
            // The payload is read before the checks, so a frame with a nonzero error code is
            // consumed whole and the next frame starts at a boundary.
            byte[] header = ReadExactly(16);
            int length = GetInt(header, 4);
            int error = GetInt(header, 12);
            byte[] payload = ReadExactly(length - 8);
            if (header[0] != 'F' || header[1] != 'I' || header[2] != 'N' || header[3] != 'S' || GetInt(header, 8) != command)
            {
                throw new IOException("FINS/TCP帧头无效");
            }
            if (error != 0)
            {
                throw new Exception("FINS/TCP错误码：0x" + error.ToString("X8"));
            }
            return payload;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Read can return fewer bytes than requested, hence the loop. A return of 0 means
                // the PLC closed the socket. The one-second ReceiveTimeout surfaces as an
                // IOException.
                int n = stream.Read(buffer, offset, count - offset);
                if (n <= 0)
                {
                    throw new IOException("连接已被PLC关闭");
                }
                offset += n;
            }
            return buffer;
        }

        private static void PutInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static int GetInt(byte[] buffer, int offset)
        {
            return (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        private void Close()
        {
            // Callers hold sync; the null checks let Connect, Command and Dispose all call this
            // repeatedly.
            Connected = false;
            stream?.Dispose();
            tcpClient?.Close();
            stream = null;
            tcpClient = null;
        }
    }
}
