/*
 * Exposes four HTTP endpoints that let outside clients check, open and use equipment connections
 * held by the runtime Application singleton. Each action validates its NodeInfo body, looks the
 * equipment up by name, then queries it, reconnects it, or reads or writes a node through the
 * Application. The answer is a ResponseResult whose code gives the outcome: 0 success, 1 missing
 * input, 2 not connected, 5 unknown equipment, 3 a read exception or a wrong array length on
 * write, and 500 an exception in the other endpoints. Handled outcomes bump a success or failure
 * counter for the endpoint on the ApiManageViewModel. Node values travel as text in both
 * directions and are converted according to the node's DataType.
 */
using App.Strings;
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.Entity;
using Galvolor.Scada.App.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Web.Http;

namespace Galvolor.Scada.App.Controller
{
    /// <summary>
    /// Action routes are appended to this prefix, so Read is reached at api/Node/Read; attribute
    /// routing must be enabled on the HttpConfiguration for these routes to resolve.
    /// </summary>
    [RoutePrefix("api/Node")]
    public class NodeController : ApiController
    {
        /// <summary>
        /// 运行时应用程序实例
        /// </summary>
        private Galvolor.Scada.App.Base.Application vm;
        /// <summary>
        /// API服务管理器
        /// </summary>
        private Galvolor.Scada.App.ViewModel.ApiManageViewModel vo;
        /// <summary>
        /// 日志记录器
        /// </summary>
        private readonly Logger vn = new Logger();

        /// <summary>
        /// 节点接口控制器，提供节点相关操作接口
        /// </summary>
        public NodeController()
        {
            // Web API creates a new controller for each request, so these lookups run every time.
            // State shared between requests, such as the counters, lives in the resolved objects
            // and not in this class.
            this.vm = Galvolor.Scada.App.Base.Application.Instance();
            this.vo = CommonServiceLocator.ServiceLocator.Current.GetInstance<Galvolor.Scada.App.ViewModel.ApiManageViewModel>();
        }

        /// <summary>
        /// 接口-查询设备是否已连接
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Route("IsConnected")]
        [HttpPost]
        public ResponseResult<bool> IsConnected(NodeInfo info)
        {
            // A missing body or an empty equipName is rejected with code 1 before any lookup.
            if (info == null || string.IsNullOrEmpty(info.equipName))
            {
                // IsConnected updates the Api1 counters; Read uses Api2, Write uses Api3 and
                // Connect uses Api4.
                vo.Api1FailTime++;//统计失败次数
                vn.Write(StringTable.GetString98(), LogLevel.Information);
                return new ResponseResult<bool>()
                {
                    code = 1,
                    message = StringTable.GetString99()
                };
            }
            var equipName = info.equipName;
            try
            {
                // A null result is treated as an unknown equipment name and reported as code 5,
                // with the name placed between two StringTable message parts.
                var equip = vm.GetEquipment(equipName);
                if (equip == null)
                {
                    vo.Api1FailTime++;//统计失败次数
                    vn.Write(StringTable.GetString100() + equipName + StringTable.GetString101(), LogLevel.Information);
                    return new ResponseResult<bool>()
                    {
                        code = 5,
                        message = StringTable.GetString102() + equipName + StringTable.GetString101()
                    };
                }
                var respond = new ResponseResult<bool>();
                respond.code = 0;
                respond.message = StringTable.GetString103();
                // Data carries the current Connected flag, and the code is 0 whether the flag is
                // true or false, so callers must read Data rather than the code.
                respond.Data = equip.Connected;
                vo.Api1SuccessTime++;//统计成功次数
                return respond;
            }
            catch (Exception exp)
            {
                // Any exception from the lookup counts as a failure and answers code 500 with the
                // exception message as the text.
                vo.Api1FailTime++;//统计失败次数
                vn.Write(StringTable.GetString104() + exp.Message, LogLevel.Information);
                vn.Write(exp.StackTrace, LogLevel.Information);
                return new ResponseResult<bool>()
                {
                    code = 500,
                    message = exp.Message
                };
            }
        }

        /// <summary>
        /// 接口-连接设备
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Route("Connect")]
        [HttpPost]
        public ResponseResult<bool> Connect(NodeInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.equipName))
            {
                vo.Api4FailTime++;//统计失败次数
                vn.Write(StringTable.GetString105(), LogLevel.Information);
                return new ResponseResult<bool>()
                {
                    code = 1,
                    message = StringTable.GetString99()
                };
            }

            try
            {
                var equip = vm.GetEquipment(info.equipName);
                if (equip == null)
                {
                    vo.Api4FailTime++;//统计失败次数
                    vn.Write(StringTable.GetString106() + info.equipName + StringTable.GetString101(), LogLevel.Information);
                    return new ResponseResult<bool>()
                    {
                        code = 5,
                        message = StringTable.GetString102() + info.equipName + StringTable.GetString101()
                    };
                }
                // Any existing client is disposed before InitCommunicationClient sets up the next
                // one, and Connect is then called on the client that leaves in place. If that
                // client is null, the resulting NullReferenceException becomes code 500.
                equip.CommunicationClient?.Dispose();
                equip.InitCommunicationClient();
                equip.CommunicationClient.Connect();
                var respond = new ResponseResult<bool>();
                respond.code = 0;
                respond.message = StringTable.GetString103();
                // If Connect returns without throwing, the code is 0 and Data shows whether the
                // link is actually up afterwards.
                respond.Data = equip.Connected;
                vo.Api4SuccessTime++;//统计成功次数
                return respond;
            }
            catch (Exception exp)
            {
                vo.Api4FailTime++;//统计失败次数
                vn.Write(StringTable.GetString107() + exp.Message, LogLevel.Information);
                vn.Write(exp.StackTrace, LogLevel.Information);
                return new ResponseResult<bool>()
                {
                    code = 500,
                    message = exp.Message
                };
            }
        }

        /// <summary>
        /// 接口-读数据
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        [Route("Read")]
        [HttpPost]
        public ResponseResult<NodeValue> Read(NodeInfo node)
        {
            if (node == null || string.IsNullOrEmpty(node.equipName) || string.IsNullOrEmpty(node.nodeName))
            {
                vo.Api2FailTime++;//统计失败次数
                vn.Write(StringTable.GetString108(), LogLevel.Information);
                return new ResponseResult<NodeValue>()
                {
                    code = 1,
                    message = StringTable.GetString99()
                };
            }

            // The equipment lookup and the Connected test run before the try, so an exception
            // thrown by them is not turned into a ResponseResult by this action.
            var equip = vm.GetEquipment(node.equipName);
            if (equip == null)
            {
                vo.Api2FailTime++;//统计失败次数
                vn.Write(StringTable.GetString109() + node.equipName + StringTable.GetString101(), LogLevel.Information);
                return new ResponseResult<NodeValue>()
                {
                    code = 5,
                    message = StringTable.GetString102() + node.equipName + StringTable.GetString101()
                };
            }

            // Reading is refused with code 2 while the equipment is disconnected, before anything
            // is asked of the node.
            if (equip.Connected == false)
            {
                vo.Api2FailTime++;//统计失败次数
                vn.Write(StringTable.GetString110(), LogLevel.Information);
                return new ResponseResult<NodeValue>()
                {
                    code = 2,
                    message = StringTable.GetString111()
                };
            }

            try
            {
                /* Element of Node
                 */
                var iNodeObject = vm.GetNode(node.equipName, node.nodeName);

                /* Value of Node
                 */
                var value = vm.ReadData(node.equipName, node.nodeName);

                var respond = new ResponseResult<NodeValue>() { code = 0, message = StringTable.GetString103() };

                var value_string = StringTable.GetString31();
                // Array nodes go through ArrayObjectToString. Scalars use ToString, so a Boolean
                // true becomes "True", and a null value throws and ends as code 3.
                if (iNodeObject.IsArrary)
                {
                    value_string = this.ArrayObjectToString(value, iNodeObject.DataType);
                }
                else
                {
                    value_string = value.ToString();
                }

                /* Result
                 */
                respond.Data = new NodeValue()
                {
                    dataType = iNodeObject.DataType,
                    isArrary = iNodeObject.IsArrary,
                    value = value_string
                };

                vo.Api2SuccessTime++;//统计成功次数
                return respond;
            }
            catch (Exception exp)
            {
                // Read maps its exceptions, including a failed cast in ArrayObjectToString or a
                // null node, to code 3 rather than 500.
                vo.Api2FailTime++;//统计失败次数
                vn.Write(StringTable.GetString112() + exp.Message, LogLevel.Information);
                vn.Write(exp.StackTrace, LogLevel.Information);
                return new ResponseResult<NodeValue>()
                {
                    code = 3,
                    message = exp.Message
                };
            }
        }

        /// <summary>
        /// 接口-写数据
        /// </summary>
        /// <param name="nodeInfo"></param>
        /// <returns></returns>
        [Route("Write")]
        public ResponseResult<string> Write(NodeInfo nodeInfo)
        {
            // No verb attribute is set and the name starts with no HTTP verb, so Web API's
            // convention accepts this action for POST. All three fields must be non-empty, so an
            // empty string can't be written even to a String node.
            if (nodeInfo == null || string.IsNullOrEmpty(nodeInfo.equipName) || string.IsNullOrEmpty(nodeInfo.nodeName) || string.IsNullOrEmpty(nodeInfo.value))
            {
                vn.Write(StringTable.GetString113(), LogLevel.Information);
                vo.Api3FailTime++;//统计失败次数
                return new ResponseResult<string>()
                {
                    code = 1,
                    message = StringTable.GetString99()
                };
            }

            var equip = vm.GetEquipment(nodeInfo.equipName);
            if (equip == null)
            {
                vn.Write(StringTable.GetString114() + nodeInfo.equipName + StringTable.GetString101(), LogLevel.Information);
                vo.Api3FailTime++;//统计失败次数
                return new ResponseResult<string>()
                {
                    code = 5,
                    message = StringTable.GetString102() + nodeInfo.equipName + StringTable.GetString101()
                };
            }

            if (equip.Connected == false)
            {
                vn.Write(StringTable.GetString115(), LogLevel.Information);
                vo.Api3FailTime++;//统计失败次数
                return new ResponseResult<string>()
                {
                    code = 2,
                    message = StringTable.GetString111()
                };
            }

            try
            {
                /* Object of Node
                 */
                var _node = vm.GetNode(nodeInfo.equipName, nodeInfo.nodeName);

                /* Array write
                 */
                if (_node.IsArrary)
                {
                    // Array input is comma-separated and empty entries are dropped, so "1,,2"
                    // counts as two items, and the count must equal ArraryLength exactly; a length
                    // of 3 needs, for example, "1,2,3". Spaces around items are kept, which
                    // matters for String arrays.
                    var value = nodeInfo.value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (value.Length != _node.ArraryLength)
                    {
                        vo.Api3FailTime++;//统计失败次数
                        // A length mismatch returns code 3 without writing anything and without
                        // logging.
                        return new ResponseResult<string>() { code = 3, message = StringTable.GetString116() };
                    }

                    // Each branch parses every item into the node's element type before the single
                    // Write call. One bad item, such as "300" for a Byte array, throws
                    // OverflowException, so nothing is written and the answer is 500.
                    if (_node.DataType == DataType.Int32)
                    {
                        int[] value_int32 = Array.ConvertAll<string, int>(value, e => int.Parse(e));
                        vm.Write<int[]>(nodeInfo.equipName, nodeInfo.nodeName, value_int32);
                    }

                    else if (_node.DataType == DataType.UInt32)
                    {
                        uint[] value_uint32 = Array.ConvertAll<string, uint>(value, e => uint.Parse(e));
                        vm.Write<uint[]>(nodeInfo.equipName, nodeInfo.nodeName, value_uint32);
                    }

                    else if (_node.DataType == DataType.Int16)
                    {
                        short[] value_int16 = Array.ConvertAll<string, short>(value, e => short.Parse(e));
                        vm.Write<short[]>(nodeInfo.equipName, nodeInfo.nodeName, value_int16);
                    }

                    else if (_node.DataType == DataType.SByte)
                    {
                        sbyte[] value_int8 = Array.ConvertAll<string, sbyte>(value, e => sbyte.Parse(e));
                        vm.Write<sbyte[]>(nodeInfo.equipName, nodeInfo.nodeName, value_int8);
                    }

                    else if (_node.DataType == DataType.Byte)
                    {
                        byte[] value_uint8 = Array.ConvertAll<string, byte>(value, e => byte.Parse(e));
                        vm.Write<byte[]>(nodeInfo.equipName, nodeInfo.nodeName, value_uint8);
                    }

                    else if (_node.DataType == DataType.UInt16)
                    {
                        ushort[] value_uint16 = Array.ConvertAll<string, ushort>(value, e => ushort.Parse(e));
                        vm.Write<ushort[]>(nodeInfo.equipName, nodeInfo.nodeName, value_uint16);
                    }

                    else if (_node.DataType == DataType.Int64)
                    {
                        long[] value_int64 = Array.ConvertAll<string, long>(value, e => long.Parse(e));
                        vm.Write<long[]>(nodeInfo.equipName, nodeInfo.nodeName, value_int64);
                    }

                    else if (_node.DataType == DataType.UInt64)
                    {
                        ulong[] value_uint64 = Array.ConvertAll<string, ulong>(value, e => ulong.Parse(e));
                        vm.Write<ulong[]>(nodeInfo.equipName, nodeInfo.nodeName, value_uint64);
                    }

                    else if (_node.DataType == DataType.Float)
                    {
                        // float.Parse and double.Parse follow the server's current culture for the
                        // decimal separator.
                        float[] value_float = Array.ConvertAll<string, float>(value, e => float.Parse(e));
                        vm.Write<float[]>(nodeInfo.equipName, nodeInfo.nodeName, value_float);
                    }

                    else if (_node.DataType == DataType.Double)
                    {
                        double[] value_double = Array.ConvertAll<string, double>(value, e => double.Parse(e));
                        vm.Write<double[]>(nodeInfo.equipName, nodeInfo.nodeName, value_double);
                    }

                    else if (_node.DataType == DataType.String)
                    {
                        // String arrays pass the split items through unchanged.
                        vm.Write<string[]>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }

                    else if (_node.DataType == DataType.Boolean)
                    {
                        // bool.Parse accepts only "True" or "False" in any letter case, so "1"
                        // fails with a FormatException.
                        bool[] value_boolean = Array.ConvertAll<string, bool>(value, e => bool.Parse(e));
                        vm.Write<bool[]>(nodeInfo.equipName, nodeInfo.nodeName, value_boolean);
                    }
                }
                /* no array 
                 */

                else
                {
                    // Scalar values are parsed whole; an Int16 node given "40000", for example,
                    // throws OverflowException and answers 500.
                    if (_node.DataType == DataType.Int32)
                    {
                        int value = int.Parse(nodeInfo.value);
                        vm.Write<int>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.UInt32)
                    {
                        uint value = uint.Parse(nodeInfo.value);
                        vm.Write<uint>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.Int16)
                    {
                        short value = short.Parse(nodeInfo.value);
                        vm.Write<short>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.SByte)
                    {
                        sbyte value = sbyte.Parse(nodeInfo.value);
                        vm.Write<sbyte>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.Byte)
                    {
                        byte value = byte.Parse(nodeInfo.value);
                        vm.Write<byte>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.UInt16)
                    {
                        ushort value = ushort.Parse(nodeInfo.value);
                        vm.Write<ushort>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.Int64)
                    {
                        long value = long.Parse(nodeInfo.value);
                        vm.Write<long>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.UInt64)
                    {
                        ulong value = ulong.Parse(nodeInfo.value);
                        vm.Write<ulong>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.Float)
                    {
                        float value = float.Parse(nodeInfo.value);
                        vm.Write<float>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.Double)
                    {
                        double value = double.Parse(nodeInfo.value);
                        vm.Write<double>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                    else if (_node.DataType == DataType.String)
                    {
                        // String nodes receive the request text exactly as sent.
                        vm.Write<string>(nodeInfo.equipName, nodeInfo.nodeName, nodeInfo.value);
                    }
                    else if (_node.DataType == DataType.Boolean)
                    {
                        bool value = bool.Parse(nodeInfo.value);
                        vm.Write<bool>(nodeInfo.equipName, nodeInfo.nodeName, value);
                    }
                }
            }
            catch (Exception exp)
            {
                // Parse errors and write errors both land here as code 500, with a StringTable
                // prefix before the exception message.
                vn.Write(StringTable.GetString117() + exp.Message, LogLevel.Information);
                vn.Write(exp.StackTrace, LogLevel.Information);
                vo.Api3FailTime++;//统计失败次数
                return new ResponseResult<string>()
                {
                    code = 500,
                    message = StringTable.GetString118() + exp.Message
                };
            }
            // Reached only when the write branch finishes without an exception.
            vo.Api3SuccessTime++;//统计成功次数
            return new ResponseResult<string>() { code = 0, message = StringTable.GetString103() };
        }

        /* Convert Array to String
         */
        private string ArrayObjectToString(object value, DataType dataType)
        {
            // Casts the boxed value to the array type matching dataType and joins its items with
            // the StringTable separator. The cast throws InvalidCastException if ReadData returned
            // a different element type, and a dataType not listed below leaves the result empty.
            string result = string.Empty;
            if (dataType == DataType.Int32)
            {
                var array_int32 = (int[])value;
                // string.Join calls ToString on each element, so Float and Double items follow the
                // current culture.
                result = string.Join(StringTable.GetString85(), array_int32);
            }
            else if (dataType == DataType.UInt32)
            {
                var array_uint32 = (uint[])value;
                result = string.Join(StringTable.GetString85(), array_uint32);
            }
            else if (dataType == DataType.Int16)
            {
                var array_int16 = (short[])value;
                result = string.Join(StringTable.GetString85(), array_int16);
            }
            else if (dataType == DataType.SByte)
            {
                var array_int8 = (sbyte[])value;
                result = string.Join(StringTable.GetString85(), array_int8);
            }
            else if (dataType == DataType.Byte)
            {
                var array_uint8 = (byte[])value;
                result = string.Join(StringTable.GetString85(), array_uint8);
            }
            else if (dataType == DataType.UInt16)
            {
                var array_uint16 = (ushort[])value;
                result = string.Join(StringTable.GetString85(), array_uint16);
            }
            else if (dataType == DataType.Int64)
            {
                var array_int64 = (long[])value;
                result = string.Join(StringTable.GetString85(), array_int64);
            }
            else if (dataType == DataType.UInt64)
            {
                var array_uint64 = (ulong[])value;
                result = string.Join(StringTable.GetString85(), array_uint64);
            }
            else if (dataType == DataType.Float)
            {
                var array_float = (float[])value;
                result = string.Join(StringTable.GetString85(), array_float);
            }
            else if (dataType == DataType.Double)
            {
                var array_double = (double[])value;
                result = string.Join(StringTable.GetString85(), array_double);
            }
            else if (dataType == DataType.Boolean)
            {
                var array_boolean = (bool[])value;
                // Boolean items join as "True" and "False" text.
                result = string.Join(StringTable.GetString85(), array_boolean);
            }
            else if (dataType == DataType.String)
            {
                var array_string = (string[])value;
                result = string.Join(StringTable.GetString85(), array_string);
            }
            return result;
        }
    }
}
