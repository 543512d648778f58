/*
 * Holds one device's connection settings and data points, with the settings read from and written
 * to XML through attribute-mapped properties. The live client and Connected are marked XmlIgnore
 * and are not saved. InitCommunicationClient builds the client that matches EquipType from those
 * settings. RunPollingLoop then drives that client: each pass checks the connection, reads polling
 * nodes under a lock on Nodes, reconnects when the link is down, and sleeps RefreshInterval
 * milliseconds. The Connected setter logs connection changes and, on a drop, marks every node as
 * not collected.
 */
using Galvolor.Scada.App.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Galvolor.Scada.App.Base
{
    public class Equipment : NotifyProperty
    {
        public Equipment()
        {
            // Each new instance gets a fresh GUID written as 32 hex digits without hyphens.
            // Deserialization then overwrites it whenever the XML carries an Id.
            Id = Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// 设备ID（新增参数）
        /// </summary>
        public string Id { get; set; } 
        private readonly Logger logger = new Logger();

        /// <summary>
        /// 设备名称
        /// </summary>
        [XmlAttribute("Name")]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                SetProperty(ref name, value);
            }
        }

        [XmlAttribute("EquipType")]
        public EquipType EquipType
        {
            get
            {
                return equipType;
            }
            set
            {
                SetProperty(ref equipType, value);
            }
        }
        /// <summary>
        /// IP地址
        /// </summary> 

        [XmlAttribute("IP")]
        public string IP
        {
            get
            {
                return ip;
            }
            set
            {
                // For BeckhoffPLC this value is passed as the ADS net ID, not as an IP address.
                // IniFile and SharedMemory equipment ignore it.
                SetProperty(ref ip, value);
            }
        }
        /// <summary>
        /// 大小端
        /// </summary>
        [XmlAttribute("HighLowBit")]
        public int HighLowBit
        {
            get
            {
                return highLowBit;
            }
            set
            {
                // Only the Modbus clients receive this value, and they all do: TCP, UDP and RTU.
                SetProperty(ref highLowBit, value);
            }
        }
        /// <summary>
        /// 从站ID
        /// </summary> 
        [XmlAttribute("SlaveId")]
        public byte SlaveId
        {
            get
            {
                return slaveId;
            }
            set
            {
                // Passed to all three Modbus variants, with a default of 1.
                SetProperty(ref slaveId, value);
            }
        }
        /// <summary>
        /// 波特率
        /// </summary> 
        [XmlAttribute("BaudRate")]
        public int BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                // BaudRate, Parity and StopBits reach only the ModbusRTU client.
                SetProperty(ref baudRate, value);
            }
        }
        /// <summary>
        /// 奇偶校验
        /// </summary> 
        [XmlAttribute("Parity")]
        public Parity Parity
        {
            get
            {
                return parity;
            }
            set
            {
                SetProperty(ref parity, value);
            }
        }
        /// <summary>
        /// 停止位
        /// </summary> 
        [XmlAttribute("StopBits")]
        public StopBits StopBits
        {
            get
            {
                return stopBits;
            }
            set
            {
                SetProperty(ref stopBits, value);
            }
        }

        /// <summary>
        /// 端口
        /// </summary>
        [XmlAttribute("Port")]
        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                // Used by ModbusTcp, ModbusUDP, BeckhoffPLC, OpcUa and FinsTcp. ModbusRTU uses
                // SerialPort instead.
                SetProperty(ref port, value);
            }
        }
        /// <summary>
        /// 串口号
        /// </summary>
        [XmlAttribute("SerialPort")]
        public string SerialPort
        {
            get
            {
                return serialPort;
            }
            set
            {
                SetProperty(ref serialPort, value);
            }
        }
        /// <summary>
        /// 描述信息
        /// </summary>
        [XmlAttribute("Description")]
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                SetProperty(ref description, value);
            }
        }

    
        /// <summary>
        /// IniFile文件路径
        /// </summary> 
        [XmlAttribute("IniFilePath")]
        public string IniFilePath
        {
            get
            {
                return iniFilePath;
            }
            set
            {
                SetProperty(ref iniFilePath, value);
            }
        }
        /// <summary>
        /// 段落段
        /// </summary>
        [XmlAttribute("Section")]
        public string Section
        {
            get
            {
                return section;
            }
            set
            {
                SetProperty(ref section, value);
            }
        }


        /// <summary>
        /// 共享内存块名称
        /// </summary> 
        [XmlAttribute("MemoryName")]
        public string MemoryName
        {
            get
            {
                return memoryName;
            }
            set
            {
                SetProperty(ref memoryName, value);
            }
        }
        /// <summary>
        /// 共享内存块大小
        /// </summary>
        [XmlAttribute("Capacity")]
        public int Capacity
        {
            get
            {
                return capacity;
            }
            set
            {
                SetProperty(ref capacity, value);
            }
        }

        /// <summary>
        /// 是否用户令牌登录 IsUserToken
        /// </summary>
        [XmlAttribute("IsUserToken")]
        public bool IsUserToken
        {
            get
            {
                return isUserToken;
            }
            set
            {
                // This flag, UserName and Password are passed only to the OPC UA client.
                SetProperty(ref isUserToken, value);
            }
        }

        /// <summary>
        /// 用户名
        /// </summary> 
        [XmlAttribute("UserName")]
        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                SetProperty(ref userName, value);
            }
        }
        /// <summary>
        /// 密码
        /// </summary> 
        [XmlAttribute("Password")]
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                SetProperty(ref password, value);
            }
        }

        /// <summary>
        /// 连接状态
        /// </summary> 
        [XmlIgnore]
        public bool Connected
        {
            get
            {
                return connected;
            }
            set
            {
                // Logging and node clearing happen only on a real change, so the polling loop can
                // assign the same value on every pass without writing log entries.
                if (connected != value)
                {
                    if (value)
                    {
                        logger.Write($"{Name}已连接!", LogLevel.Information);
                    }
                    else
                    {
                        logger.Write($"{Name}已失联！", LogLevel.Information);
                        if (this.Nodes != null)
                        {
                            //设备一旦断开连接，添加到此设备的点都不能使用
                            foreach (var item in this.Nodes)
                            {
                                // This runs before the new value is stored, so the node flags are
                                // already false while Connected still reads true.
                                item.IsCollectSuccess = false;
                            }
                        }
                    }
                }
                SetProperty(ref connected, value);
            }
        }

        public int ExceptionCount;
 
  
     
        /// <summary>
        /// Runs until the token is cancelled. The token is checked at the top of each pass and
        /// between nodes, so a cancel during the sleep takes effect only after RefreshInterval has
        /// passed.
        /// </summary>
        internal void RunPollingLoop(CancellationToken token) {
            while (true) {
                if (token.IsCancellationRequested) {
                    break;
                }

                // The client state is re-read on every pass. When it changes, the Connected setter
                // writes a log entry and, on a drop, clears every node's success flag. A client
                // dropped by UpdateEquipment counts as not connected until the reconnect loop has
                // built a new one.
                var client = CommunicationClient;
                Connected = client != null && client.Connected;
                if (Connected)
                {
                    if (Nodes != null)
                    {
                        // Locking the collection instance stops other code that locks Nodes from
                        // changing the list while this pass walks it by index.
                        lock (Nodes)
                        {
                            for (int i = 0; i < Nodes.Count; i++)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    break;
                                }
                                try
                                {
                                    // Only polling nodes are read, and this loop leaves subscribed
                                    // nodes alone.
                                    if (Nodes[i].CollectDataType == CollectDataType.Polling)
                                    {
                                        #region  轮询采集 

                                        // ReadValue stores the result in the node itself. Success
                                        // is logged only when a node goes from not collected to
                                        // collected.
                                        CommunicationClient.ReadValue(Nodes[i]);
                                        if (!Nodes[i].IsCollectSuccess)
                                        {
                                            Nodes[i].IsCollectSuccess = true;
                                            logger.Write($"{Nodes[i].Name}已采集成功！", LogLevel.Information);

                                        }
                                        #endregion

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception whose message contains this text marks the
                                    // equipment disconnected, which clears every node's flag. It
                                    // then tries one immediate reconnect and ignores that
                                    // attempt's failure, and the loop goes on with the remaining
                                    // nodes.
                                    if (ex.Message.Contains("时操作失败"))
                                    {
                                        Connected = false;
                                        try
                                        {
                                            CommunicationClient.Connect();
                                        }
                                        catch { }
                                    }
                                    // internalFlag makes a node's first failure log even if it was
                                    // never collected. After that, only a drop from collected
                                    // logs. A node that fails three times in a row logs once, and
                                    // after one good read its next failure logs again.
                                    if (Nodes[i].IsCollectSuccess || (!Nodes[i].internalFlag))
                                    {
                                        Nodes[i].internalFlag = true;
                                        Nodes[i].IsCollectSuccess = false;
                                        logger.Write($"{Nodes[i].Name}点位采集异常！{ex.Message }", LogLevel.Information);
                                    }
                                }
                            }
                        }
                    }
                }
                else {
                    try
                    {
                        // A null client skips the attempt. A failed Connect leaves Connected
                        // false, and the next pass tries again after the sleep.
                        CommunicationClient?.Connect();
                    }
                    catch
                    {
                        Connected = false;
                    }
                }
                // With the default of 1000, each pass or reconnect attempt repeats about once per
                // second, plus however long the reads take.
                Thread.Sleep(RefreshInterval);
            } 
        }

        public void InitCommunicationClient()
        {
            // Any EquipType without a case leaves CommunicationClient as it was, which is null for
            // a new instance.
            switch (EquipType)
            {
                case EquipType.ModbusTcp:
                    // ModbusTcp and ModbusUDP share this constructor and differ only in the last
                    // argument, where true selects UDP.
                    CommunicationClient = new ModbusCommunicationClient(IP, Port, SlaveId, HighLowBit, false);
                    break;
                case EquipType.ModbusRTU:
                    CommunicationClient = new ModbusCommunicationClient(SerialPort, SlaveId, BaudRate, StopBits, Parity, HighLowBit);
                    break;
                case EquipType.BeckhoffPLC:
                    CommunicationClient = new BeckhoffCommunicationClient(IP, Port);
                    break;
                case EquipType.OpcUa:
                    CommunicationClient = new OpcUaCommunicationClient(IP, Port, IsUserToken, UserName, Password);
                    break;
                case EquipType.FinsTcp:
                    CommunicationClient = new FinsTcpCommunicationClient(IP, Port);
                    break;
                case EquipType.ModbusUDP:
                    CommunicationClient = new ModbusCommunicationClient(IP, Port, SlaveId, HighLowBit, true);
                    break;
                case EquipType.IniFile:
                    CommunicationClient = new IniFileCommunicationClient(IniFilePath, Section);
                    break;
                case EquipType.SharedMemory:
                    CommunicationClient = new SharedMemoryCommunicationClient(MemoryName, Capacity);
                    break;
                default:
                    break;
            }
        }
        private int _RefreshInterval = 1000;
        private ObservableCollection<Node> nodes = new ObservableCollection<Node>();
        /// <summary>
        /// 程序和plc通信  刷新间隔时间
        /// </summary> 
        [XmlAttribute("RefreshInterval")]
        public int RefreshInterval
        {
            get
            {
                return _RefreshInterval;
            }
            set
            {
                SetProperty(ref _RefreshInterval, value);
            }
        }
        /// <summary>
        /// RunPollingLoop locks on this instance, so replacing it through the setter gives later
        /// passes a different lock object.
        /// </summary>
        public ObservableCollection<Node> Nodes { get => nodes; set => nodes = value; }

        /// <summary>
        /// This property is not serialized. After loading from XML, InitCommunicationClient must
        /// run, or the polling loop only sleeps.
        /// </summary>
        [XmlIgnore]
        public ICommunicationClient CommunicationClient { get; set; }
        private string name;
        private EquipType equipType;
        private string ip;
        private int highLowBit;
        /// <summary>
        /// These defaults apply when the XML leaves out the attribute, because deserialization
        /// starts from a constructed instance.
        /// </summary>
        private byte slaveId = 1;
        private int baudRate = 9600;
        private Parity parity = Parity.Even;
        private StopBits stopBits = StopBits.One;
        private int port;
        private string serialPort;
        private string description;
        private string iniFilePath;
        private string section;
        private string memoryName;
        private int capacity;
        private bool isUserToken;
        private string userName;
        private string password;
        private bool connected;
        internal CancellationTokenSource cancellationSource = new CancellationTokenSource();
        internal TaskFactory taskFactory = new TaskFactory();
    }
}
