/*
 * Reads and writes tag values in one section of an INI file through the Windows profile API, in
 * place of a PLC connection behind ICommunicationClient. The constructor stores the path and
 * section and creates the file's folder, so later writes can create the file itself. ReadValue
 * fetches the key named after the node as text and converts it by DataType: scalars through a
 * reflected Parse, arrays by splitting on commas. Write turns a value back into the same
 * comma-joined text. Connect, Dispose and ReceiveNotifications have empty bodies and Connected is
 * fixed at true, so no call order is needed beyond construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Galvolor.Scada.App.Base;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// PLC通讯Ini实现
    /// </summary>
    /// <seealso cref="Galvolor.Scada.App.Base.ICommunicationClient" />
    public class IniFileCommunicationClient : ICommunicationClient, IDisposable
    {
        // INI文件路径
        private readonly string _filePath;
        // 节点名
        private readonly string _section;

        #region INI操作函数

        /// <summary>
        /// Copies the value of key p1 in section p0 of file p5 into buffer p3, at most p4
        /// characters, or copies default p2 when the key is missing.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern ulong GetPrivateProfileString(string p0, string p1, string p2, StringBuilder p3, int p4, string p5);

        /// <summary>
        /// Stores strString under strKeyName in section strAppName of file strFileName, creating
        /// the section or the file when missing, but not its folder.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool WritePrivateProfileString(
            string strAppName,
            string strKeyName,
            string strString,
            string strFileName
            );

        /// <summary>
        /// Reads key p1 of section p0 in file p3 as an integer, returning p2 when it is absent.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileInt(string p0, string p1, int p2, string p3);

        #endregion

        private int _reconnectTime;

        /// <summary>
        /// 是否已连接
        /// </summary>
        /// <value>
        /// 始终为true
        /// </value>
        public bool Connected => true;

        // ReSharper disable once InconsistentNaming

        /// <summary>
        /// 初始化一个<see cref="IniFileCommunicationClient"/>类的新实例.
        /// </summary>
        /// <param name="filePath">INI文件路径</param>
        /// <param name="section">节点名</param>
        public IniFileCommunicationClient(string filePath, string section)
        {
            _filePath = filePath;
            _section = section;
            // The folder must exist before the first write, because the profile API creates a
            // missing file but not a missing directory.
            Init(filePath);
        }

        private void Init(string path)
        {
            // For a relative path such as "cfg\plc.ini" this yields "cfg", which is created
            // relative to the working folder.
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no folder part and lives in the working folder.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        /// <summary>
        /// 重连时间
        /// </summary>
        /// <value>
        /// 重连时间
        /// </value>
        public int ReconnectTime
        {
            get => _reconnectTime;
            // ReSharper disable once UnusedMember.Global
            set => _reconnectTime = value;
        }

        /// <summary>
        /// Connect
        /// </summary>
        public void Connect()
        {

        }
        /// <summary> 
        /// Dispose
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary> 
        /// ReadValue
        /// </summary>
        /// <param name="node">The node.</param>
        public void ReadValue(Node node)
        {
            // The buffer holds 8192 characters, so a longer stored value comes back cut to fit.
            StringBuilder temp = new StringBuilder(8192);
            // A key missing from the section yields the empty default, so a numeric or boolean tag
            // then reads as its type's default value and a string array tag gets a single empty
            // element.
            GetPrivateProfileString(_section, node.Name, "", temp, 8192, _filePath);
            // The buffer text never yields null, so value is at least an empty string from here
            // on.
            string value = temp.ToString();
            // ReSharper disable once InconsistentNaming
            MethodInfo m;
            // Scalars are handled and returned inside this branch; everything after it is array
            // handling.
            if (!node.IsArrary)
            {
                if (node.DataType == DataType.String)//string类型直接返回字符串
                {
                    node.Value = value;
                    return;
                }
                //非数组类型处理
                string typeName = node.DataType == DataType.Float ? "Single" : node.DataType.ToString();
                // Float is renamed because the runtime type is System.Single. Every other DataType
                // name has to match a System type, for example Int32 becomes System.Int32, whose
                // Parse(string) overload is found by reflection.
                m = Type.GetType("System."+typeName).GetMethod("Parse", new[] { typeof(string) });
                // Parse runs with the current culture, so a value written as "1.5" can fail or
                // misread on a machine that uses a comma as decimal separator. An empty value
                // gives the type's default, for example 0 or false.
                node.Value = value.Length == 0 ? Activator.CreateInstance(m.DeclaringType) : m.Invoke(null, new object[] { value });
                return;
            }

            //数组类型处理
            string[] values = value?.Split(',');
            if (node.DataType != DataType.String)
            {
                // 数值和布尔数组按节点的长度取值：未写入的键得到默认值，多出的项不读
                values = value.Length == 0 ? new string[0] : values.Take(node.ArraryLength).ToArray();
            }
            if (node.DataType == DataType.String)
            {
                // String arrays keep every item regardless of ArraryLength. For example "a,b,c"
                // with length 2 still yields three elements.
                node.Value = values;
            }
            else if (node.DataType == DataType.Int16)
            {
                // The target array is sized by ArraryLength and the loop runs over the file's
                // items: fewer items leave trailing zeros, and items past ArraryLength were
                // dropped above.
                short[] data = new short[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = Int16.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.Int32)
            {
                Int32[] data = new Int32[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = Int32.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.Int64)
            {
                Int64[] data = new Int64[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = Int64.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.Double)
            {
                double[] data = new double[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    // Double and float elements are written and parsed with the invariant culture,
                    // so a decimal comma never splits one value into two.
                    data[i] = Double.Parse(values[i], CultureInfo.InvariantCulture);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.UInt16)
            {
                UInt16[] data = new UInt16[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = UInt16.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.UInt32)
            {
                UInt32[] data = new UInt32[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = UInt32.Parse(values[i]);
                }
                node.Value = data;

            }
            else if (node.DataType == DataType.UInt64)
            {
                ulong[] data = new ulong[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = ulong.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.Byte)
            {
                Byte[] data = new Byte[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = Byte.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.SByte)
            {
                sbyte[] data = new sbyte[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = sbyte.Parse(values[i]);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.Float)
            {
                float[] data = new float[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    data[i] = float.Parse(values[i], CultureInfo.InvariantCulture);
                }
                node.Value = data;
            }
            else if (node.DataType == DataType.Boolean)
            {
                bool[] data = new bool[node.ArraryLength];
                for (int i = 0; i < values.Length; i++)
                {
                    // Boolean.Parse accepts "True" or "False" in any letter case, which is what
                    // Write produces through bool.ToString. Other text such as "1" throws a
                    // FormatException.
                    data[i] = Boolean.Parse(values[i]);
                }
                node.Value = data;
            }
        }

        /// <summary> 
        /// ReceiveNotifications
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        public void ReceiveNotifications(List<Node> nodes)
        {

        }

        /// <summary> 
        /// Write
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="node">The node.</param>
        /// <param name="value">The value.</param>
        public void Write<T>(Node node, T value)
        {
            string newValue=string.Empty;
            if (!node.IsArrary)
            {
                // Scalars are written with ToString in the current culture, the same culture
                // ReadValue's reflected Parse uses when reading them back.
                newValue = value.ToString();
                WritePrivateProfileString(_section, node.Name, newValue, _filePath);
                return ;
            }

            //数组类型处理
            if (node.DataType == DataType.String)
            {
                // The value goes through object because T is generic. Its runtime type must be
                // exactly the array type matching DataType, or the cast throws
                // InvalidCastException.
                foreach (var s in (String[])(object)value)
                {
                    newValue += $"{s},";
                }

                // Each element is followed by a comma and the last one is cut off, so {"a","b"}
                // becomes "a,b," and then "a,b". An element that itself contains a comma reads
                // back as two elements.
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Int16)
            {
                foreach (var s in (Int16[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }

                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Int32)
            {
                foreach (var s in (Int32[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Int64)
            {
                foreach (var s in (Int64[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Byte)
            {
                foreach (var s in (Byte[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.SByte)
            {
                foreach (var s in (sbyte[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.UInt16)
            {
                foreach (var s in (UInt16[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.UInt32)
            {
                foreach (var s in (UInt32[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.UInt64)
            {
                foreach (var s in (UInt64[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Boolean)
            {
                foreach (var s in (bool[])(object)value)
                {
                    newValue += $"{s.ToString()},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Double)
            {
                foreach (var s in (double[])(object)value)
                {
                    // Double and float elements use the invariant culture, so they match the
                    // invariant parse in ReadValue.
                    newValue += $"{s.ToString(CultureInfo.InvariantCulture)},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            else if (node.DataType == DataType.Float)
            {
                foreach (var s in (float[])(object)value)
                {
                    newValue += $"{s.ToString(CultureInfo.InvariantCulture)},";
                }
                newValue = newValue.Substring(0, newValue.Length - 1);
            }
            // All array branches share this one write. A DataType not listed above writes an empty
            // string.
            WritePrivateProfileString(_section, node.Name, newValue, _filePath);
        }
    }

}
