/*
 * Holds the configuration of one communication point as XML attributes (identifiers, data type,
 * string and array lengths, register type and flags), together with its live value, which
 * XmlIgnore keeps out of the saved form. The communication clients read a value and assign it to
 * Value. The setter compares it with the stored one and, only on a change, raises PropertyChanged,
 * logs it through SaveValue when IsSaveLog is set, and calls OnNodePropertyChanged. That method
 * runs on a pool task and hands a CopyNode snapshot to the IDataJob built from the DataJob type
 * name and to the single handler NodePropertyChanged keeps. PropertyChanged listeners therefore
 * get the node itself as sender, while NodePropertyChanged listeners get a snapshot.
 */
using Galvolor.Scada.App.Common;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 通讯节点
    /// </summary>
    [XmlRoot("Node")]
    public class Node : NotifyProperty
    {
        /// <summary>
        /// 日志记录
        /// </summary>
        private readonly Logger logger = new Logger();
       
        /// <summary>
        /// 数据类型处理
        /// </summary>
        private string dataJob;
        /// <summary>
        /// A non-empty name is resolved with Type.GetType and instantiated through its
        /// parameterless constructor, and the result must implement IDataJob. Type.GetType needs an
        /// assembly-qualified name unless the type lives in the calling assembly or the core
        /// library. An unknown name, a missing constructor or a failed cast is only logged, and any
        /// earlier instance stays in use. An empty or null name also leaves the earlier instance in
        /// place. The instance is created whatever SetProperty returns, so assigning the same name
        /// again replaces it with a new one.
        /// </summary>
        [XmlAttribute("DataJob")]
        public string DataJob
        {
            get { return dataJob; }
            set
            {
                SetProperty(ref dataJob, value);
                if (!string.IsNullOrEmpty(dataJob))
                {
                    try
                    {
                        var handle = Type.GetType(dataJob);
                        iDataJob = (IDataJob)Activator.CreateInstance(handle);
                    }
                    catch (Exception ex)
                    {
                        logger.Write("初始化节点数据处理类-" + dataJob + "-错误:" + ex.Message, LogLevel.Information);
                    }
                }
            }
        }
        /// <summary>
        /// 标识符
        /// </summary>
        private string id;
        /// <summary>
        /// Id has no change notification. As a public read-write property without XmlAttribute,
        /// XmlSerializer writes it as a child element rather than an attribute.
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public Node()
        {
            // The "N" format gives 32 hex digits without hyphens.
            Id = Guid.NewGuid().ToString("N");//新生成的节点,默认有Id号.后续节点导入/导出,则采用已配置项
        }

        #region 实例属性成员与索引器、事件

      
        /// <summary>
        /// 名称
        /// </summary>
        private string name;
        /// <summary>
        /// Name doubles as the property name in the PropertyChanged and NodePropertyChanged events
        /// raised on a value change, and it prefixes each log line SaveValue writes.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }
        /// <summary>
        /// 是否可写
        /// </summary>
        private bool isWritable = true;
        [XmlAttribute("IsWritable")]
        public bool IsWritable
        {
            get { return isWritable; }
            set { SetProperty(ref isWritable, value); }
        }        /// <summary>
                 /// 是否保存日志
                 /// </summary>
        private bool isSaveLog = false;
        [XmlAttribute("IsSaveLog")]
        public bool IsSaveLog
        {
            get { return isSaveLog; }
            set { SetProperty(ref isSaveLog, value); }
        }
        /// <summary>
        /// 数字标识符
        /// </summary>
        private int numericIdentifier;
        /// <summary>
        /// The shared-memory client uses this as the byte offset into its mapped view.
        /// </summary>
        [XmlAttribute("NumericIdentifier")]
        public int NumericIdentifier
        {
            get { return numericIdentifier; }
            set { SetProperty(ref numericIdentifier, value); }
        }
        /// <summary>
        /// 字符串标识符
        /// </summary>
        private string stringIdentifier;
        /// <summary>
        /// The OPC UA client reads, writes and subscribes by this identifier, and it rejects a null
        /// or empty one for reads and writes.
        /// </summary>
        [XmlAttribute("StringIdentifier")]
        public string StringIdentifier
        {
            get { return stringIdentifier; }
            set { SetProperty(ref stringIdentifier, value); }
        }
        /// <summary>
        /// 节点标识符类型
        /// </summary>
        private NodeIdentifierType nodeIdentifierType;
        [XmlAttribute("NodeIdentifierType")]
        public NodeIdentifierType NodeIdentifierType
        {
            get { return nodeIdentifierType; }
            set { SetProperty(ref nodeIdentifierType, value); }
        }

        /// <summary>
        /// 描述信息
        /// </summary>
        private string description;
        [XmlAttribute("Description")]
        public string Description
        {
            get { return description; }
            set { SetProperty(ref description, value); }
        }

        /// <summary>
        /// 字符串长度
        /// </summary>
        private int stringLength;
        /// <summary>
        /// Byte width of one string slot in shared memory; in a string array, each element gets its
        /// own slot of this width.
        /// </summary>
        [XmlAttribute("StringLength")]
        public int StringLength
        {
            get { return stringLength; }
            set { SetProperty(ref stringLength, value); }
        }
        /// <summary>
        /// 是否数组
        /// </summary>
        private bool isArrary;
        /// <summary>
        /// Selects element-by-element comparison in Value, the array branch of SaveValue, and the
        /// array paths of both clients' reads and writes.
        /// </summary>
        [XmlAttribute("IsArrary")]
        public bool IsArrary
        {
            get { return isArrary; }
            set { SetProperty(ref isArrary, value); }
        }

        /// <summary>
        /// 数组长度
        /// </summary>
        private int arraryLength;
        /// <summary>
        /// The element count the shared-memory client reads and writes, and the length the OPC UA
        /// client's Write demands of an array value.
        /// </summary>
        [XmlAttribute("ArraryLength")]
        public int ArraryLength
        {
            get { return arraryLength; }
            set { SetProperty(ref arraryLength, value); }
        }
       
        /// <summary>
        /// 首次不触发事件
        /// </summary>
        private bool firstNotTriggerEvent = false;
        /// <summary>
        /// Checked only while the stored value is null. When true, the first non-null value is
        /// stored without the Name-based PropertyChanged, logging or NodePropertyChanged. Clearing
        /// Value to null returns to that state, so the next non-null value after a clear is also
        /// silent.
        /// </summary>
        [XmlAttribute("FirstNotTriggerEvent")]
        public bool FirstNotTriggerEvent
        {
            get { return firstNotTriggerEvent; }
            set { SetProperty(ref firstNotTriggerEvent, value); }
        }
        /// <summary>
        /// 采集数据类型
        /// </summary>
        private CollectDataType collectDataType;
        [XmlAttribute("CollectDataType")]
        public CollectDataType CollectDataType
        {
            get { return collectDataType; }
            set { SetProperty(ref collectDataType, value); }
        }
        /// <summary>
        /// 采集是否成功
        /// </summary>
        private bool isCollectSuccess = false;
        /// <summary>
        /// Runtime state only; XmlIgnore keeps it out of the saved configuration.
        /// </summary>
        [XmlIgnore]
        public bool IsCollectSuccess
        {
            get { return isCollectSuccess; }
            set { SetProperty(ref isCollectSuccess, value); }
        }
        /// <summary>
        /// 复制当前节点
        /// </summary>
        /// <returns></returns>
        private Node CopyNode()
        {
            // The copy is a new Node, so it gets its own fresh Id, and DataJob, IsSaveLog,
            // FirstNotTriggerEvent and ArraryLength stay at their defaults. Name is assigned
            // before Value, so the copy's own first-value events carry the name. With no data job
            // or handler on the copy, its OnNodePropertyChanged task does nothing. An array value
            // is shared by reference, not cloned.
            return new Node()
            {
                Name = this.Name,
                Value = this.Value,
                ModbusRegisterType = this.ModbusRegisterType,
                IsCollectSuccess = this.IsCollectSuccess,
                CollectDataType = this.CollectDataType,
                DataType = this.DataType,
                IsArrary = this.IsArrary,
                IsWritable = this.IsWritable,
                NodeIdentifierType = this.NodeIdentifierType,
                StringIdentifier = this.StringIdentifier,
                NumericIdentifier = this.NumericIdentifier,
                StringLength = this.StringLength,
                Description=this.Description
            };
        }
        /// <summary>
        /// 当前节点值
        /// </summary>
        [XmlIgnore]
        public object Value
        {
            get { return value; }
            // Three cases decide whether a change is raised: the first non-null value, a scalar
            // compared with Equals, and an array compared element by element. A raised change
            // fires PropertyChanged twice, once as "Value" from SetProperty and once with the
            // node's Name. It also calls SaveValue synchronously and OnNodePropertyChanged, whose
            // work runs later on a pool task.
            set
            {
                //XML-XmlIgnore属性的初始值是null
                if (this.value == null)
                {
                    // With the stored value null, this is the first value since creation or since
                    // a clear. The Name-based event and the log run before storing, so a handler
                    // that reads Value here still sees null.
                    if (!FirstNotTriggerEvent && value != null)//在初始化后
                    {

                        OnPropertyChanged(Name);
                        SaveValue(value);

                    }
                    // SetProperty raises PropertyChanged named "Value" even when
                    // FirstNotTriggerEvent suppressed the rest. Assigning null while the value is
                    // already null changes nothing and raises nothing.
                    SetProperty(ref this.value, value);//设置被赋予的数据,下一次比较使用
                    // The data job and NodePropertyChanged follow the same rule, once the value is
                    // stored, so the copy they receive holds it.
                    if (!FirstNotTriggerEvent && value != null)
                    {
                        OnNodePropertyChanged(Name);
                    }
                    return;
                }
                // Scalars use the boxed value's Equals, so a boxed 5 (int) replaced by 5L (long)
                // counts as a change. Assigning null here stores it and raises the full set of
                // events.
                if (this.value != null && !IsArrary)
                {
                    if (!this.value.Equals(value))
                    {
                        SetProperty(ref this.value, value);
                        OnPropertyChanged(Name);
                        OnNodePropertyChanged(Name);
                        SaveValue(value);

                    }
                }
                else if(this.value != null && IsArrary)
                {
                    // Arrays are compared element by element, so a fresh int[] {1, 2} replacing an
                    // equal int[] {1, 2} raises nothing, while {1, 3} raises everything.
                    if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(this.value,value))
                    {
                        SetProperty(ref this.value, value);
                        OnPropertyChanged(Name);
                        OnNodePropertyChanged(Name);
                        SaveValue(value);
                    }
                   
                }
            }
        }
        /// <summary>
        /// 保存当前值
        /// </summary>
        /// <param name="value"></param>
        private void SaveValue(object value)
        {
            // Nothing is logged unless IsSaveLog is set. For arrays, the cast chosen by DataType
            // must match the array's runtime type; otherwise the exception is swallowed and
            // nothing is logged.
            if (IsSaveLog)
            {
                if (IsArrary)
                {
                    try
                    {
                        // Each element is appended after a comma, and the leading comma is cut at
                        // the end: int[] {3, 7} builds ",3,7" and logs "Name:3,7".
                        string text = "";
                        if (DataType == DataType.Int32 || DataType == DataType.UInt32)
                        {
                            foreach (int i in (int[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        else if (DataType == DataType.Int16 || DataType == DataType.UInt16)
                        {
                            foreach (Int16 i in (Int16[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        else if (DataType == DataType.Int64 || DataType == DataType.UInt64)
                        {
                            foreach (Int64 i in (Int64[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        else if (DataType == DataType.Float)
                        {
                            foreach (float i in (float[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        else if (DataType == DataType.Double)
                        {
                            foreach (double i in (double[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        else if (DataType == DataType.Boolean)
                        {
                            foreach (bool i in (bool[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        else if (DataType == DataType.String)
                        {
                            // Only the String case tolerates a null array or null items, and a
                            // null item adds just a comma. In the other cases a null array throws
                            // inside the try, so nothing is logged.
                            string[] items = (string[])value;
                            if (items != null)
                            {
                                foreach (string i in items)
                                {
                                    text += "," + i?.ToString();
                                }
                            }
                        }
                        else if (DataType == DataType.SByte || DataType == DataType.Byte)
                        {
                            foreach (Byte i in (Byte[])value)
                            {
                                text += "," + i.ToString();
                            }
                        }
                        // An empty array, a DataType without a case, or a single null string item
                        // leaves at most one character, so nothing is logged.
                        if (text.Length > 1)
                        {
                            text = text.Substring(1);
                            logger.Write(Name + ":" + text, LogLevel.Information);
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
                else
                {
                    // Scalar values are logged with ToString; a value cleared to null is logged
                    // with nothing after the colon.
                    logger.Write(Name + ":" + value?.ToString(), LogLevel.Information);
                }
            }
        }
        /// <summary>
        /// 数据类型
        /// </summary>
        [XmlAttribute("DataType")]
        public DataType DataType
        {
            get { return dataType; }
            set { SetProperty(ref dataType, value); }
        }
        /// <summary>
        /// ModbusRtu寄存器类型
        /// </summary>
        [XmlAttribute("ModbusRegisterType")]
        public ModbusRegisterType ModbusRegisterType
        {
            get { return modbusRegisterType; }
            set { SetProperty(ref modbusRegisterType, value); }
        }
        /// <summary>
        /// 节点属性变化
        /// </summary>
        public event PropertyChangedEventHandler NodePropertyChanged
        {
          
            // Adding a handler first drops any handler already attached, so only the latest
            // subscriber is kept: subscribing A and then B leaves B alone. Remove acts on that
            // single stored delegate.
            add { if (propertyChanged != null) propertyChanged = null; propertyChanged += value; }
            remove { if (propertyChanged != null) propertyChanged -= value; }
        }

        /// <summary>
        /// The work runs on a pool task, so the setter returns before the data job or handler runs,
        /// and their exceptions don't reach the caller. The snapshot is taken when the task runs,
        /// not when the value changed, so an assignment made in between can already show in it. The
        /// data job and the handler receive the same copy, never this node.
        /// </summary>
        protected void OnNodePropertyChanged(string propertyName = null)
        {

            Task.Run(() =>
            {
                Node node = null;
                if (iDataJob != null)
                {
                    node = CopyNode();
                    iDataJob?.Handle(node);
                }
                // The handler field is read inside the task, so the handler attached at that
                // moment is the one called.
                if (propertyChanged != null)
                {
                    if (node == null)
                    {
                        node = CopyNode();
                    }
                    propertyChanged(node, new PropertyChangedEventArgs(propertyName));
                }

            });

        }


        #endregion
        #region 字段

        /// <summary>
        /// 节点值
        /// </summary>
        [XmlIgnore]
        private object value = null;
        /// <summary>
        /// 数据类型
        /// </summary>
        private DataType dataType;
        /// <summary>
        /// ModbusRtu寄存器类型
        /// </summary>
        private ModbusRegisterType modbusRegisterType;
        /// <summary>
        /// 数据处理实例
        /// </summary>
        private IDataJob iDataJob;
        /// <summary>
        /// 节点属性改变事件
        /// </summary>
        private event PropertyChangedEventHandler propertyChanged;

        internal bool internalFlag;
        #endregion



    }
}
