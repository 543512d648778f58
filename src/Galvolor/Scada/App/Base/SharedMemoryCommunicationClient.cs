/*
 * Reads and writes node values in a named memory-mapped region shared with another process,
 * treating each node's NumericIdentifier as a byte offset into one view that spans the whole
 * capacity. Connect must run before ReadValue or Write, since both use the accessor it creates.
 * ReadValue picks the element type from DataType and IsArrary, reads at the offset and assigns
 * Node.Value, so the node's change detection and events run. Write casts the given value to that
 * same type and writes it without touching Node.Value. Strings occupy fixed slots of StringLength
 * bytes, encoded with Encoding.Default and padded with NUL bytes.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 共享的内存数据的客户端
    /// </summary>
    public class SharedMemoryCommunicationClient : ICommunicationClient, IDisposable
    {
        /// <summary>
        /// 共享内存的名称,需要与PLC配置的一致
        /// </summary>
        private string memoryName;
        /// <summary>
        /// 共享内存的大小
        /// </summary>
        private int capacity;
        /// <summary>
        /// 内存文件
        /// </summary>
        MemoryMappedFile memoryMappedFile;
        /// <summary>
        /// 内存访问
        /// </summary>
        MemoryMappedViewAccessor memoryMappedViewAccessor;
        /// <summary>
        /// False until Connect has run.
        /// </summary>
        public bool Connected
        {
            get { return memoryMappedViewAccessor != null && memoryMappedViewAccessor.CanRead; }
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="memoryName">共享内存的名称,需要与PLC配置的一致</param>
        /// <param name="capacity">共享内存的大小</param>
        public SharedMemoryCommunicationClient(string memoryName, int capacity)
        {
            // Only stores the settings; nothing is opened until Connect.
            this.memoryName = memoryName;
            this.capacity = capacity;
        }
        /// <summary>
        /// 连接，需要先打开连接应用程序才能连接成功
        /// </summary>
        public void Connect()
        {
            // CreateOrOpen opens the named map if it exists and otherwise creates it with this
            // capacity, so this call also succeeds when the other process has not created the map
            // yet.
            memoryMappedFile = MemoryMappedFile.CreateOrOpen(memoryName, capacity);
            // The view starts at offset 0 and spans capacity bytes, so a node's offset plus its
            // byte width must stay within capacity.
            memoryMappedViewAccessor = memoryMappedFile.CreateViewAccessor(0, capacity);
        }

        public void Dispose()
        {
            // Both are null-checked, so Dispose may run before Connect. The file is disposed
            // before its view.
            if (memoryMappedFile != null)
            {
                memoryMappedFile.Dispose();
            }
            if (memoryMappedViewAccessor != null)
            {
                memoryMappedViewAccessor.Dispose();
            }
        }

        /// <summary>
        /// Each branch allocates a new array or reads a fresh scalar and assigns it to Value.
        /// Because Node compares arrays element by element, rereading unchanged memory raises no
        /// event.
        /// </summary>
        public void ReadValue(Node node)
        {
            if (node.IsArrary)
            {
                switch (node.DataType)
                {
                    case DataType.Boolean:
                        var booleanValue = new Boolean[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, booleanValue, 0, booleanValue.Length);
                        node.Value = booleanValue;
                        break;
                    case DataType.Byte:
                        var byteValue = new Byte[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, byteValue, 0, byteValue.Length);
                        node.Value = byteValue;
                        break;
                    case DataType.SByte:
                        var sbyteValue = new SByte[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, sbyteValue, 0, sbyteValue.Length);
                        node.Value = sbyteValue;
                        break;
                    case DataType.Int16:
                        var int16Value = new Int16[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, int16Value, 0, int16Value.Length);
                        node.Value = int16Value;
                        break;
                    case DataType.UInt16:
                        var uint16Value = new UInt16[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, uint16Value, 0, uint16Value.Length);
                        node.Value = uint16Value;
                        break;
                    case DataType.Int32:
                        // ArraryLength elements are read starting at the offset: for Int32 with
                        // offset 100 and length 4, that is bytes 100 to 115.
                        var int32Value = new int[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, int32Value, 0, int32Value.Length);
                        node.Value = int32Value;
                        break;
                    case DataType.UInt32:
                        var uint32Value = new UInt32[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, uint32Value, 0, uint32Value.Length);
                        node.Value = uint32Value;
                        break;
                    case DataType.Int64:
                        var int64Value = new Int64[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, int64Value, 0, int64Value.Length);
                        node.Value = int64Value;
                        break;
                    case DataType.UInt64:
                        var uint64Value = new UInt64[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, uint64Value, 0, uint64Value.Length);
                        node.Value = uint64Value;
                        break;
                    case DataType.Float:
                        var singleValue = new Single[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, singleValue, 0, singleValue.Length);
                        node.Value = singleValue;
                        break;
                    case DataType.Double:
                        var dobuleValue = new double[node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, dobuleValue, 0, dobuleValue.Length);
                        node.Value = dobuleValue;
                        break;
                    case DataType.String:
                        // A string array is one block of StringLength * ArraryLength bytes. With
                        // StringLength 8 and ArraryLength 3, 24 bytes are read, and slot i is
                        // decoded from bytes i*8 to i*8+7.
                        var byteStringValue = new byte[node.StringLength * node.ArraryLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, byteStringValue, 0, byteStringValue.Length);
                        var stringValue = new string[node.ArraryLength];
                        for (int i = 0; i < node.ArraryLength; i++)
                        {
                            // Only trailing NULs are trimmed, so a NUL in the middle of a slot
                            // stays in the string.
                            var value_ = Encoding.Default.GetString(byteStringValue, i * node.StringLength, node.StringLength).TrimEnd('\0');
                            stringValue[i] = value_;
                        }
                        node.Value = stringValue;
                        break;
                    // A DataType without a case throws and leaves Value unchanged.
                    default:
                        throw new NotSupportedException(string.Format("获取数组出错，{0}数据类型不支持",node.DataType));
                }
            }
            else
            {
                // A scalar is read at the offset with its type's width, for example 8 bytes for
                // Double or 2 for Int16.
                switch (node.DataType)
                {
                    case DataType.Boolean:
                        var boolValue = memoryMappedViewAccessor.ReadBoolean((long)node.NumericIdentifier);
                        node.Value = boolValue;
                        break;
                    case DataType.Byte:
                        node.Value = memoryMappedViewAccessor.ReadByte((long)node.NumericIdentifier);
                        break;
                    case DataType.SByte:
                        node.Value = memoryMappedViewAccessor.ReadSByte((long)node.NumericIdentifier);
                        break;
                    case DataType.Int16:
                        node.Value = memoryMappedViewAccessor.ReadInt16((long)node.NumericIdentifier);
                        break;
                    case DataType.UInt16:
                        node.Value = memoryMappedViewAccessor.ReadUInt16((long)node.NumericIdentifier);
                        break;
                    case DataType.Int32:
                        node.Value = memoryMappedViewAccessor.ReadInt32((long)node.NumericIdentifier);
                        break;
                    case DataType.UInt32:
                        node.Value = memoryMappedViewAccessor.ReadUInt32((long)node.NumericIdentifier);
                        break;
                    case DataType.Int64:
                        node.Value = memoryMappedViewAccessor.ReadInt64((long)node.NumericIdentifier);
                        break;
                    case DataType.UInt64:
                        node.Value = memoryMappedViewAccessor.ReadUInt64((long)node.NumericIdentifier);
                        break;
                    case DataType.Float:
                        node.Value = memoryMappedViewAccessor.ReadSingle((long)node.NumericIdentifier);
                        break;
                    case DataType.Double:
                        node.Value = memoryMappedViewAccessor.ReadDouble((long)node.NumericIdentifier);
                        break;
                    case DataType.String:
                        // A scalar string reads exactly StringLength bytes, the same layout as one
                        // element of a string array.
                        byte[] byteValue = new byte[node.StringLength];
                        memoryMappedViewAccessor.ReadArray((long)node.NumericIdentifier, byteValue, 0, byteValue.Length);
                        var stringValue = Encoding.Default.GetString(byteValue).TrimEnd('\0');
                        node.Value = stringValue;
                        break;
                    default:
                        throw new NotSupportedException(string.Format("无法获取节点值，{0}数据类型不支持", node.DataType));
                }
            }
        }

        public void ReceiveNotifications(List<Node> nodes)
        {
            // Always throws; on this client, values reach nodes only through ReadValue.
            throw new NotSupportedException("共享内存不支持订阅");
        }

        private int reconnectTime;
        /// <summary>
        /// Only stored; no member of this class reads it.
        /// </summary>
        public int ReconnectTime { get => reconnectTime; set => reconnectTime = value; }

        /// <summary>
        /// node.Value is not set here, so the node shows the written value only after the next
        /// ReadValue.
        /// </summary>
        public void Write<T>(Node node, T value)
        {
            // The value is cast through object to the exact array type for DataType, so an int[]
            // given to a Double node throws InvalidCastException. Only the first ArraryLength
            // elements are written, and the accessor throws if the array holds fewer.
            if (node.IsArrary)
            {
                switch (node.DataType)
                {
                    case DataType.Double:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (Double[])(Object)value, 0, node.ArraryLength);
                        break;
                    case DataType.Float:
                       
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (Single[])(Object)value, 0, node.ArraryLength);
                        break;
                    case DataType.Boolean:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (Boolean[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.Int64:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (Int64[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.UInt64:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (UInt64[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.UInt16:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (UInt16[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.UInt32:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (UInt32[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.Int16:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (Int16[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.Int32:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (int[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.Byte:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (Byte[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.SByte:
                        memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, (SByte[])(object)value, 0, node.ArraryLength);
                        break;
                    case DataType.String:
                        // A value that isn't a string[] writes nothing and raises no error.
                        if (value is String[])
                        {
                            var slots = new List<byte>();
                            var stringValue_ = value as string[];
                            // A null or empty array leaves slots empty, so the whole block is
                            // written as NUL bytes.
                            if (stringValue_ != null && stringValue_.Length > 0)
                            {
                                foreach (var item in stringValue_)
                                {
                                    // Each item is encoded on its own, then padded with NULs or
                                    // truncated to StringLength bytes, its slot.
                                    var itemValue = Encoding.Default.GetBytes(item);
                                    Array.Resize(ref itemValue, node.StringLength);
                                    slots.AddRange(itemValue);
                                }
                            }

                            var bytesValue = slots.ToArray();
                            // The joined slots are padded with NULs or cut to StringLength *
                            // ArraryLength bytes, so missing items become empty slots and extra
                            // items are dropped. With StringLength 4, ArraryLength 2 and {"AB"},
                            // the result is A, B and six NUL bytes.
                            Array.Resize(ref bytesValue, node.StringLength * node.ArraryLength);
                            memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, bytesValue, 0, node.StringLength * node.ArraryLength);
                        }
                        break;
                    default:
                        throw new NotSupportedException(string.Format("获取数组出错，{0}数据类型不支持", node.DataType));
                }
            }
            else
            {
                switch (node.DataType)
                {
                    // Scalars are unboxed to the exact type, so value's runtime type must match
                    // DataType: writing 5 (int) to a Float node throws InvalidCastException rather
                    // than converting.
                    case DataType.Double:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Double)(object)value);
                        break;
                    case DataType.Float:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Single)(object)value);
                        break;
                    case DataType.Boolean:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Boolean)(object)value);
                        break;
                    case DataType.Int64:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Int64)(object)value);
                        break;
                    case DataType.UInt64:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (UInt64)(object)value);
                        break;
                    case DataType.UInt16:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (UInt16)(object)value);
                        break;
                    case DataType.UInt32:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (UInt32)(object)value);
                        break;
                    case DataType.Int16:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Int16)(object)value);
                        break;
                    case DataType.Int32:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Int32)(object)value);
                        break;
                    case DataType.Byte:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (Byte)(object)value);
                        break;
                    case DataType.SByte:
                        memoryMappedViewAccessor.Write((long)node.NumericIdentifier, (SByte)(object)value);
                        break;
                    case DataType.String:
                        // A non-string value writes nothing. A string is encoded, padded with NULs
                        // or cut to StringLength bytes, and written over the whole slot, which
                        // clears what a longer earlier string left there.
                        if (value is String)
                        {
                            var stringValue = (Encoding.Default.GetBytes((String)(object)value));
                            Array.Resize(ref stringValue, node.StringLength);
                            memoryMappedViewAccessor.WriteArray((long)node.NumericIdentifier, stringValue, 0, node.StringLength);
                        }
                        break;
                    default:
                        // A DataType without a case throws before anything is written.
                        throw new NotSupportedException(string.Format("获取数组出错，{0}数据类型不支持", node.DataType));
                }
            }
        }
        /// <summary>
        /// 关闭客户端
        /// </summary>
        public void CloseMemory()
        {
            // Unlike Dispose, this has no null checks, so it may only be called after Connect.
            memoryMappedFile.Dispose();
            memoryMappedViewAccessor.Dispose();
        }
    }
}
