/*
 * Keeps one shared, process-wide collection of equipment, each holding its nodes, and provides
 * lookup, add, update and delete of equipment and nodes by name or Id, plus reads and writes of
 * node values through each equipment's communication client. LoadConfig fills the collection from
 * an XML file and validates it, so it or AddEquipment must run before Connect or Collect. Connect
 * builds any missing clients by equipment type, connects them and starts a single long-running
 * loop, Retrieve, which checks and reconnects every equipment every 2 seconds. Collect replaces
 * every client, wires node PropertyChanged to NodeValueChanged and starts a polling loop per
 * equipment. Dispose cancels all loops, releases the clients and sets the collection to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using App.Strings;
using Galvolor.Scada.App.Common;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 设备树服务类 (单例)
    /// </summary>
    public class Application: NotifyProperty,IDisposable
    {
        /// <summary>
        /// Created on the first call to Instance and returned by every later call; because the
        /// constructor is private, Instance is the only way to obtain an Application.
        /// </summary>
        private static Application _instance;
        /// <summary>
        /// 重连线程
        /// </summary>
        private Task _task;
        /// <summary>
        /// 运行日志
        /// </summary>
        private readonly Logger logger = new Logger();

        /// <summary>
        /// 重连线程取消标记
        /// </summary>
        internal CancellationTokenSource pollCancellation = new CancellationTokenSource();

        /// <summary>
        /// 构造函数
        /// </summary>
        private Application()
        {
        }

        /// <summary>
        /// 添加数据改变事件
        /// </summary>
        public event PropertyChangedEventHandler NodeValueChanged;

        /// <summary>
        /// 单例模式对象
        /// </summary>
        /// <returns></returns>
        public static Application Instance()
        {
            // The first caller creates the object; every later caller gets the same one.
            if (_instance == null)
            {
                _instance = new Application();
            }
            return _instance;
        }

        /// <summary>
        /// Backing field of EquipList. Every lookup, read, write, Connect, Collect and the Retrieve
        /// loop enumerate it. LoadConfig replaces it through EquipList, AddEquipment may recreate
        /// it when null, and Dispose sets it to null.
        /// </summary>
        public ObservableCollection<Equipment> list = new ObservableCollection<Equipment>();
        /// <summary>
        /// 设备列表
        /// </summary>
        public ObservableCollection<Equipment> EquipList
        {
            get
            {
                return this.list;
            }
            set
            {
                // SetProperty stores the new collection and raises the change notification under
                // the name from StringTable, so anything bound to EquipList sees the collection
                // that LoadConfig installs.
                this.SetProperty(ref this.list, value, StringTable.GetString195());
            }
        }
        /// <summary>
        /// Flat collection of every node across all equipment; it is rebuilt only by
        /// CheckConfigNode.
        /// </summary>
        private ObservableCollection<Node> nodeList = new ObservableCollection<Node>();

        /// <summary>
        /// 获取设备列表
        /// </summary>
        /// <returns>设备列表</returns>
        public List<Equipment> GetEquipmentList()
        {
            // ToList copies the collection, so adding to or removing from the returned list does
            // not change EquipList, although the Equipment objects in it are the same instances.
            return list.ToList();
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        /// <param name="name">设备名称</param>
        /// <returns>设备类</returns>
        public Equipment GetEquipment(string name)
        {
            // Linear search with ordinal, case-sensitive string comparison. It returns the first
            // match in list order, or null when no name matches.
            foreach (var equipment in list)
            {
                if (equipment.Name == name)
                {
                    return equipment;
                }
            }
            return null;
        }

        /// <summary>
        /// 根据设备名称和节点名称获取节点
        /// </summary>
        /// <param name="equipName">设备名称</param>
        /// <param name="nodeName">节点名称</param>
        /// <returns>节点类</returns>
        public Node GetNode(string equipName, string nodeName)
        {
            // Unlike GetEquipment, the search does not stop at the first equipment with a matching
            // name. If that equipment lacks the node, later equipment with the same name are still
            // searched. The result is null when no equipment of that name holds a node of that
            // name.
            foreach (var equipment in list)
            {
                if (equipment.Name == equipName)
                {
                    // Equipment whose Nodes is null or empty are skipped instead of enumerated.
                    if (equipment.Nodes != null && equipment.Nodes.Count > 0)
                    {
                        foreach (var node in equipment.Nodes)
                        {
                            if (node.Name == nodeName)
                            {
                                return node;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 添加设备
        /// </summary>
        /// <param name="equip">设备类</param>
        public void AddEquipment(Equipment equip)
        {
            // After Dispose the list is null. A fresh collection is assigned straight to the
            // field, bypassing EquipList, so no change notification is raised. The duplicate check
            // is skipped because the new collection is empty.
            if (list == null)
            {
                list = new ObservableCollection<Equipment>();
            }
            else
            {
                foreach (var equipItem in list)
                {
                    // Names are compared case-sensitively, so "Pump" and "pump" can coexist. The
                    // first clash throws, and nothing is added.
                    if (equipItem.Name == equip.Name)
                    {
                        throw new Exception(StringTable.GetString196() + equip.Name + StringTable.GetString101());
                    }
                }
            }
            
            // Reached only when no existing equipment has the same name.
            list.Add(equip);
        }

        /// <summary>
        /// 更新设备
        /// </summary>
        /// <param name="equip">设备类</param>
        public bool UpdateEquipment(Equipment equip)
        {
            // Equipment is matched by Id rather than by name, so this is the way to rename one:
            // Name is overwritten along with the other settings. The result is false when list is
            // null or no Id matches.
            if (list != null)
            {
                foreach (var existEquip in list)
                {
                    if (existEquip.Id == equip.Id)
                    {
                        // Only configuration fields are copied. Nodes, Connected and
                        // cancellationSource stay as they were, so existing nodes and any polling
                        // loop started by Collect carry on with the same Equipment object.
                        existEquip.Name = equip.Name;
                        existEquip.Port = equip.Port;
                        existEquip.IP = equip.IP;
                        existEquip.EquipType = equip.EquipType;
                        existEquip.RefreshInterval = equip.RefreshInterval;
                        existEquip.Description = equip.Description;
                        existEquip.IsUserToken = equip.IsUserToken;
                        existEquip.UserName = equip.UserName;
                        existEquip.Password = equip.Password;
                        existEquip.HighLowBit = equip.HighLowBit;
                        existEquip.Capacity = equip.Capacity;
                        existEquip.MemoryName = equip.MemoryName;
                        existEquip.SerialPort = equip.SerialPort;
                        existEquip.SlaveId = equip.SlaveId;
                        existEquip.BaudRate = equip.BaudRate;
                        existEquip.Parity = equip.Parity;
                        existEquip.StopBits = equip.StopBits;
                        existEquip.IniFilePath = equip.IniFilePath;
                        existEquip.Section = equip.Section;
                        //重连客户端
                        existEquip.CommunicationClient?.Dispose();
                        // With the client cleared, the next Retrieve pass takes its "no client"
                        // branch and builds a new client from the updated IP, port and other
                        // settings. A later Connect also builds one, because it only creates
                        // clients where none exists.
                        existEquip.CommunicationClient = null;
                        return true;
                    }
                }
            }
            // Either list is null or no equipment has this Id.
            return false;
        }

        /// <summary>
        /// 删除设备及包含的节点
        /// </summary>
        /// <param name="name">设备名称</param>
        public bool DeleteEquipment(string name)
        {
            // Stops at the first equipment with this name. Its polling loop's token is cancelled
            // before the nodes are cleared and the client disposed.
            foreach (var equip in list)
            {
                if (equip.Name == name)
                {
                    if (equip.cancellationSource != null)
                    {
                        equip.cancellationSource.Cancel();
                    }

                    // The lock is taken on the old Nodes collection, the same object DeleteNode
                    // locks. Because a new collection is assigned inside the lock, later code that
                    // locks equip.Nodes locks a different object.
                    lock (equip.Nodes)
                    {
                        equip.Nodes = new ObservableCollection<Node>();
                        equip.cancellationSource = null;
                        if (equip.CommunicationClient != null)
                        {
                            equip.CommunicationClient.Dispose();
                        }
                        // Removing from list while enumerating it is only possible because the
                        // method returns right after. Continuing the foreach would throw for a
                        // modified collection.
                        list.Remove(equip);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 添加节点
        /// </summary>
        /// <param name="equipName">设备名称</param>
        /// <param name="node">节点类</param>
        public bool AddNode(string equipName,Node node)
        {
            // The duplicate check covers only the named equipment. Node "T1" can be added to B
            // while A already has "T1", but adding a second "T1" to A throws before anything
            // changes.
            CheckDuplicateNodeName(equipName, node.Name);
            foreach (var equip in list)
            {
                if (equip.Name == equipName)
                {
                    // If no equipment has equipName, the node is not added and the method returns
                    // false; the duplicate check above also finds nothing in that case.
                    equip.Nodes.Add(node);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 删除单个节点
        /// </summary>
        /// <param name="equipName">设备名称</param>
        /// <param name="nodeName">节点名称</param>
        public bool DeleteNode(string equipName,string nodeName)
        {
            // Only the first equipment with equipName is searched for the node, and the first node
            // with nodeName is removed.
            foreach (var equip in list)
            {
                if (equip.Name == equipName)
                {
                    foreach (var node in equip.Nodes)
                    {
                        if (node.Name == nodeName)
                        {
                            lock (equip.Nodes)
                            {
                                // The method returns right after Remove, so the enumeration over
                                // equip.Nodes is never resumed after the collection changes.
                                equip.Nodes.Remove(node);
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        } 
        /// <summary>
        /// 删除单个节点(可在设备列表中删除)
        /// </summary>
        /// <param name="nodeName">节点名称</param>
        public bool DeleteNode(string nodeName)
        {
            // Equipment are searched in list order and only the first node with this name is
            // removed. If two equipment each hold a node of that name, the one in the later
            // equipment remains.
            foreach (var equip in list)
            {
                    foreach (var node in equip.Nodes)
                    {
                        if (node.Name == nodeName)
                        {
                            lock (equip.Nodes)
                            {
                                equip.Nodes.Remove(node);
                            }
                            return true;
                        }
                    }
                
            }
            return false;
        }

        /// <summary>
        /// 查找相同点号名称
        /// </summary>
        /// <param name="name">点号名称</param>
        private void CheckDuplicateNodeName(string name)
        {
            // Checks the name against the nodes of every equipment and throws on the first clash.
            foreach (var equip in list)
            {
                foreach (var node in equip.Nodes)
                {
                    if (node.Name == name)
                    {
                        throw new Exception(StringTable.GetString197() + name + StringTable.GetString196());
                    }
                }
            }
        }

        /// <summary>
        /// 查找相同点号名称
        /// </summary>
        /// <param name="equipName">设备名称</param>
        /// <param name="nodeName">点号名称</param>
        private void CheckDuplicateNodeName(string equipName, string nodeName)
        {
            // Checks the name only against nodes of equipment named equipName. Equipment are
            // matched by name, so all equipment sharing that name are checked.
            foreach (var equip in list)
            {
                if (equip.Name == equipName)
                {
                    foreach (var node in equip.Nodes)
                    {
                        if (node.Name == nodeName)
                        {
                            throw new Exception(StringTable.GetString197() + nodeName + StringTable.GetString196());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 更新节点
        /// </summary>
        /// <param name="node">节点类</param>
        public void UpdateNode(Node node)
        {
            // Nodes are matched by Id across all equipment. The loops do not stop at a match, so
            // every node carrying that Id is updated. Value and the PropertyChanged subscriptions
            // of the existing node are left untouched.
            foreach (var equip in list)
            {
                //遍历设备点位
                foreach (var item in equip.Nodes)
                {
                    if (item.Id == node.Id)
                    {
                        item.Name = node.Name;
                        item.DataJob = node.DataJob;
                        item.ModbusRegisterType = node.ModbusRegisterType;
                        item.CollectDataType = node.CollectDataType;
                        // Set to false whatever the incoming node holds; the other fields are
                        // copied from it.
                        item.IsCollectSuccess = false;
                        item.IsArrary = node.IsArrary;
                        item.IsWritable = node.IsWritable;
                        item.NodeIdentifierType = node.NodeIdentifierType;
                        item.StringIdentifier = node.StringIdentifier;
                        item.NumericIdentifier = node.NumericIdentifier;

                        item.StringLength = node.StringLength;
                        item.Description = node.Description;
                        item.ArraryLength = node.ArraryLength;
                        item.DataType = node.DataType;
                        item.FirstNotTriggerEvent = node.FirstNotTriggerEvent;
                        item.IsSaveLog = node.IsSaveLog;
                    }
                }
            }

        }

        public void LoadConfig(string xmlPath = null)
        {
            // A null or empty path falls back to the default path from StringTable.
            if (string.IsNullOrEmpty(xmlPath))
            {
                xmlPath = StringTable.GetString184();
            }
            // The file must hold a serialized List<Equipment>, and the nodes of each equipment are
            // deserialized along with it.
            XmlSerializer ser = new XmlSerializer(typeof(List<Equipment>));
            // FileMode.Open throws when the file does not exist, before any state changes.
            using (FileStream fs = new FileStream(xmlPath, FileMode.Open))
            {
                IList<Equipment> equips = (IList<Equipment>)ser.Deserialize(fs);
                // When the file yields no equipment, the current list is kept unchanged and
                // CheckConfig still validates it.
                if (equips != null && equips.Count > 0)
                {
                    // The new empty collection goes through the EquipList setter, so the field
                    // list and the bound property now refer to the same object before the loop
                    // fills it.
                    EquipList = new ObservableCollection<Equipment>();
                    foreach (Equipment equip in equips)
                    {
                        list.Add(equip);
                    }
                }
            }
            // Validation runs after the list has been replaced. When it throws, the loaded
            // equipment stay in EquipList.
            CheckConfig();
        }

        /// <summary>
        /// 检查设备配置
        /// </summary>
        private void CheckConfig()
        {
            // With no equipment, there is nothing to validate.
            if (list == null || list.Count <= 0)
            {
                return;
            }
            //检查是否有重复设备名
            if (list.GroupBy(e => e.Name).Where(e => e.Count() > 1).Count() >= 1)
            {
                // Grouping by Name finds any name that appears twice. For example, two "PLC1"
                // entries throw here before any other rule is checked.
                throw new Exception(StringTable.GetString198());
            }
            foreach (var equip in list)
            {
                // Equipment are checked in list order, and the first broken rule throws. Only one
                // problem is reported per call.
                if (string.IsNullOrEmpty(equip.Name))
                {
                    throw new Exception(StringTable.GetString199());
                }
                // Only BeckhoffPLC, OpcUa, ModbusTcp and FinsTcp equipment need a non-empty IP
                // here.
                if (equip.EquipType == EquipType.BeckhoffPLC || equip.EquipType == EquipType.OpcUa 
                    || equip.EquipType == EquipType.ModbusTcp || equip.EquipType == EquipType.FinsTcp)
                {
                    if (string.IsNullOrEmpty(equip.IP))
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString200());
                    }
                }
                // The same four types need a port greater than zero. A port of 0 or a negative
                // value throws.
                if (equip.EquipType == EquipType.BeckhoffPLC || equip.EquipType == EquipType.OpcUa 
                    || equip.EquipType == EquipType.ModbusTcp || equip.EquipType == EquipType.FinsTcp)
                {
                    if (equip.Port <= 0)
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString201());
                    }
                }
                // ModbusRTU equipment need a serial port name instead of an IP and port.
                if (equip.EquipType == EquipType.ModbusRTU)
                {
                    if (string.IsNullOrEmpty(equip.SerialPort))
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString202());
                    }
                }
                //检查刷新间隔
                if (equip.RefreshInterval <= 0)
                {
                    // A zero or negative interval is replaced rather than rejected: 0 or -5
                    // becomes 100, while 250 is kept.
                    equip.RefreshInterval = 100;
                }
                if (equip.Nodes != null && equip.Nodes.Count > 0)
                {
                    foreach (var node in equip.Nodes)
                    {
                        //检全点号名称和描述
                        if (string.IsNullOrEmpty(node.Name))
                        {
                            throw new Exception(StringTable.GetString203());
                        }
                        // A numeric identifier must be zero or more, and a string identifier must
                        // be non-empty. Which rule applies depends on NodeIdentifierType.
                        if (node.NodeIdentifierType == NodeIdentifierType.Numeric && node.NumericIdentifier < 0)
                        {
                            throw new Exception(StringTable.GetString204() + node.Name + StringTable.GetString205());
                        }
                        if (node.NodeIdentifierType == NodeIdentifierType.String && string.IsNullOrEmpty(node.StringIdentifier))
                        {
                            throw new Exception(StringTable.GetString204() + node.Name + StringTable.GetString206());
                        }
                        // An array node needs a length of at least 1; non-array nodes ignore
                        // ArraryLength.
                        if (node.IsArrary && node.ArraryLength <= 0)
                        {
                            throw new Exception(StringTable.GetString204() + node.Name + StringTable.GetString207());
                        }
                    }
                }
                //查找相同点号名称
                if (equip.Nodes != null && equip.Nodes.Count > 0)
                {
                    // Duplicate node names are checked within each equipment only, so "T1" in both
                    // A and B passes here.
                    if (equip.Nodes.GroupBy(e => e.Name).Where(e => e.Count() > 1).Count() >= 1)
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString208());
                    }
                }
            }
        }

        
        /// <summary>
        /// 检查设备配置并汇总节点
        /// </summary>
        private void CheckConfigNode()
        {       
            // nodeList is reset before the early return, so it is empty whenever list is null or
            // empty. Otherwise it receives each node that passes its checks.
            nodeList = new ObservableCollection<Node>();
            if (list == null || list.Count <= 0)
            {
                return;
            }
            //检查是否有重复设备名
            if (list.GroupBy(e => e.Name).Where(e => e.Count() > 1).Count() >= 1)
            {
                throw new Exception(StringTable.GetString198());
            }
            // Gathers nodes across all equipment, so the duplicate test below spans equipment.
            // CheckConfig only tests within one equipment.
            IList<Node> totalNodes = new List<Node>();
            foreach (var equip in list)
            {
                if (string.IsNullOrEmpty(equip.Name))
                {
                    throw new Exception(StringTable.GetString199());
                }
                if (equip.EquipType == EquipType.BeckhoffPLC || equip.EquipType == EquipType.OpcUa 
                    || equip.EquipType == EquipType.ModbusTcp || equip.EquipType == EquipType.FinsTcp)
                {
                    if (string.IsNullOrEmpty(equip.IP))
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString200());
                    }
                }
                if (equip.EquipType == EquipType.BeckhoffPLC || equip.EquipType == EquipType.OpcUa
                    || equip.EquipType == EquipType.ModbusTcp || equip.EquipType == EquipType.FinsTcp)
                {
                    if (equip.Port <= 0)
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString201());
                    }
                }
                if (equip.EquipType == EquipType.ModbusRTU)
                {
                    if (string.IsNullOrEmpty(equip.SerialPort))
                    {
                        throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString202());
                    }
                }
                //检查刷新间隔
                if (equip.RefreshInterval <= 0)
                {
                    equip.RefreshInterval = 100;
                }
                if (equip.Nodes != null && equip.Nodes.Count > 0)
                {
                    foreach (var node in equip.Nodes)
                    {
                        //检全点号名称和描述
                        if (string.IsNullOrEmpty(node.Name))
                        {
                            throw new Exception(StringTable.GetString203());
                        }
                        if (node.NodeIdentifierType == NodeIdentifierType.Numeric && node.NumericIdentifier < 0)
                        {
                            throw new Exception(StringTable.GetString204() + node.Name + StringTable.GetString205());
                        }
                        if (node.NodeIdentifierType == NodeIdentifierType.String && string.IsNullOrEmpty(node.StringIdentifier))
                        {
                            throw new Exception(StringTable.GetString204() + node.Name + StringTable.GetString206());
                        }
                        if (node.IsArrary && node.ArraryLength <= 0)
                        {
                            throw new Exception(StringTable.GetString204() + node.Name + StringTable.GetString207());
                        }
                        totalNodes.Add(node);
                        nodeList.Add(node);
                    }
                }
              
                // This runs after each equipment, on the nodes gathered so far. With A holding
                // "T1" and B holding "T1", the throw happens once B is processed, leaving nodeList
                // holding the nodes already added.
                if (totalNodes != null && totalNodes.Count>1)
                {
                    //查找相同点号名称
                    if (totalNodes.GroupBy(e => e.Name).Where(e => e.Count() > 1).Count() >= 1)
                    {
                        throw new Exception(StringTable.GetString209()); 
                    }
                }
            }
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        public bool Write<T>(string name, T value)
        {
            // Every equipment is searched, and the loop does not stop at a match, so every node
            // with this name is written. The result is true if at least one write happened, and
            // false when no node has the name. A failing check on any match throws.
            bool result = false;
            foreach (var equip in list)
            {
                foreach (var node in equip.Nodes)
                {
                    if (node.Name == name)
                    {
                        // The checks run in this order: writable, value type, client present,
                        // client connected. Only then is the value written.
                        if (!node.IsWritable)
                        {
                            throw new Exception(StringTable.GetString210());
                        }
                        //类型检查
                        CheckDataType(node,value);
                        // The client is null until Connect or Collect has built it, and after
                        // UpdateEquipment clears it.
                        if (equip.CommunicationClient == null)
                        {
                            throw new Exception(StringTable.GetString211());
                        }
                        if (!equip.CommunicationClient.Connected)
                        {
                            throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString212());
                        }
                        // The node itself is passed to the client, which uses its type and
                        // identifier settings to address the value on the device.
                        equip.CommunicationClient.Write<T>(node, value);
                        result = true;
                    }
                }
            }
            // Stays false when no node in any equipment has this name.
            return result;
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="equipName">设备名称</param>
        /// <param name="nodeName">点位名称</param>
        /// <param name="value">待写入的值</param>
        /// <typeparam name="T">传入的数据类型</typeparam>
        /// <returns></returns>
        public bool Write<T>(string equipName,string nodeName, T value)
        {
            // Unlike the single-name overload, this one stops at the first match and never returns
            // false. It either writes and returns true or throws.
            foreach (var equip in list)
            {
                if (equip.Name == equipName)
                {
                    foreach (var node in equip.Nodes)
                    {
                        if (node.Name == nodeName)
                        {
                            if (!node.IsWritable)
                            {
                                throw new Exception(StringTable.GetString210());
                            }
                            //类型检查
                            CheckDataType(node, value);
                            if (equip.CommunicationClient == null)
                            {
                                throw new Exception(StringTable.GetString211());
                            }
                            if (!equip.CommunicationClient.Connected)
                            {
                                throw new Exception(StringTable.GetString101() + equip.Name + StringTable.GetString212());
                            }
                            equip.CommunicationClient.Write<T>(node, value);
                            return true;
                        }
                    }
                }
            }
            // Reached when no equipment has equipName or none of them holds nodeName; the message
            // includes both names.
            throw new Exception(StringTable.GetString102() + equipName + StringTable.GetString136() + nodeName + StringTable.GetString204());
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="name">点位名称</param>
        public object ReadData(string name)
        {
            // Returns the node of the first equipment, in list order, that has a node with this
            // name.
            foreach (var equip in list)
            {
                foreach (var node in equip.Nodes)
                {
                    if (node.Name == name)
                    {
                        equip.CommunicationClient.ReadValue(node);
                        // The result is read from node.Value after ReadValue, so the client's read
                        // is expected to store its value on the node.
                        return node.Value;
                    }
                }
            }
            // No equipment holds a node with this name.
            throw new Exception(StringTable.GetString213() + name + StringTable.GetString204());
        }

        /// <summary>
        /// 读取数据
        /// </summary> 
        /// <param name="equipName">设备名称</param>
        /// <param name="nodeName">点位名称</param>
        public object ReadData(string equipName, string nodeName)
        {
            // Only equipment named equipName are searched, and a failed read is translated below
            // instead of passed straight through.
            foreach (var equip in list)
            {
                if (equip.Name == equipName)
                {
                    foreach (var node in equip.Nodes)
                    {
                        if (node.Name == nodeName)
                        {
                            try
                            {
                                equip.CommunicationClient.ReadValue(node);
                                return node.Value;
                            }
                            catch (Exception ex)
                            {
                                // Two message patterns from StringTable are treated as lost
                                // connections, and both are rethrown as the same fixed exception.
                                if (ex.Message.Contains(StringTable.GetString214()))
                                {
                                    // Marking the equipment disconnected makes the next Retrieve
                                    // pass take its reconnect branch instead of its probe read.
                                    equip.Connected = false;
                                    throw new Exception(StringTable.GetString215());
                                }
                                if (ex.Message.Contains(StringTable.GetString216()))
                                {
                                    equip.Connected = false;
                                    throw new Exception(StringTable.GetString215());
                                }
                                // Any other read failure leaves Connected as it was.
                                throw ex;
                            }
                        }
                    }
                }
            }
            // Reached when no equipment has equipName or none of them holds nodeName.
            throw new Exception(StringTable.GetString213() + equipName + StringTable.GetString136() + nodeName + StringTable.GetString204());
        }

        /// <summary>
        /// 检查数据类型
        /// </summary>
        /// <param name="node">节点类</param>
        private void CheckDataType<T>(Node node,T value)
        {
            // The node's DataType name is used as-is, except for one enum name that StringTable
            // maps to a different name.
            string nodedata = node.DataType.ToString() == StringTable.GetString217() ? StringTable.GetString218(): node.DataType.ToString();
            // The type is found by name at run time: a StringTable prefix plus the data type name.
            Type nodeType = Type.GetType(StringTable.GetString219()+ nodedata);
            // No conversion is attempted; T must be the resolved type itself. If the name resolves
            // to Int32, Write<int> passes and Write<long> throws.
            if (!node.IsArrary)
            {
                if (!nodeType.IsEquivalentTo(typeof(T)))
                {
                    throw new Exception(StringTable.GetString220());
                }
            }
            else
            {
                // Array nodes need T to be the single-dimension array of the resolved type. With
                // Int32, only Write<int[]> passes.
                if (!nodeType.MakeArrayType().IsEquivalentTo(typeof(T)))
                {
                    throw new Exception(StringTable.GetString220());
                }
            }
        }
          
        /// <summary>
        /// 连接所有设备
        /// </summary>
        public void Connect()
        {
            // With no list, nothing is connected and the Retrieve loop is not started.
            if (list == null)
            {
                return;
            }
            foreach (var equip in list)
            {
                // Only equipment without a client get one, so existing clients, including those
                // Collect made, are reused and reconnected. For an EquipType outside these
                // branches the client stays null, and the Connect call below throws into the
                // catch, which logs it.
                if (equip.CommunicationClient == null)
                {

                    if (equip.EquipType == EquipType.ModbusTcp)
                    {
                        equip.CommunicationClient = new ModbusCommunicationClient(equip.IP, equip.Port, equip.SlaveId, equip.HighLowBit,false);
                    }
                    else if (equip.EquipType == EquipType.ModbusUDP)
                    {
                        equip.CommunicationClient = new ModbusCommunicationClient(equip.IP, equip.Port, equip.SlaveId, equip.HighLowBit,true);
                    }
                    else if (equip.EquipType == EquipType.ModbusRTU)
                    {
                        equip.CommunicationClient = new ModbusCommunicationClient(equip.SerialPort, equip.SlaveId, equip.BaudRate,equip.StopBits,equip.Parity, equip.HighLowBit);
                    }
                    else if (equip.EquipType == EquipType.BeckhoffPLC)
                    {
                        equip.CommunicationClient = new BeckhoffCommunicationClient(equip.IP, equip.Port);
                    }
                    else if (equip.EquipType == EquipType.OpcUa)
                    {
                        equip.CommunicationClient = new OpcUaCommunicationClient(equip.IP,equip.Port,equip.IsUserToken,equip.UserName,equip.Password);
                    }
                    else if (equip.EquipType == EquipType.FinsTcp)
                    {
                        equip.CommunicationClient = new FinsTcpCommunicationClient(equip.IP, equip.Port);
                    }
                    else if (equip.EquipType == EquipType.IniFile)
                    {
                        equip.CommunicationClient = new IniFileCommunicationClient(equip.IniFilePath, equip.Section);
                    }
                    else if (equip.EquipType == EquipType.SharedMemory)
                    {
                        equip.CommunicationClient = new SharedMemoryCommunicationClient(equip.MemoryName, equip.Capacity);
                    }
                }
                // Each equipment has its own try, so one that fails to connect is logged and the
                // rest are still connected. Connected copies the client's own state rather than
                // assuming success.
                try
                {
                    equip.CommunicationClient.Connect();
                    equip.Connected = equip.CommunicationClient.Connected;
                }
                catch (Exception ex)
                {
                    // The failure is logged at Information level with the equipment name and
                    // message. Connected keeps its previous value, and Retrieve picks the
                    // equipment up later.
                    logger.Write(StringTable.GetString101() + equip.Name + StringTable.GetString156() + ex.Message, LogLevel.Information);
                }
            }       
            // _task is assigned once and never cleared, so only the first Connect starts the
            // reconnect loop. Later calls just connect equipment.
            if (_task == null)
            {
                // A fresh token source is created just before the task, because Retrieve reads
                // pollCancellation on every pass and Dispose cancels this same source.
                pollCancellation = new CancellationTokenSource();
                // LongRunning asks for a dedicated thread, since Retrieve never returns until
                // cancelled and blocks in Thread.Sleep. Passing the token also keeps the task from
                // running if it is cancelled before it starts.
                _task = new Task(Retrieve, pollCancellation.Token, TaskCreationOptions.LongRunning);
                _task.Start();
            }          
        }
        /// <summary>
        /// 采集数据
        /// </summary>
        public void Collect()
        {
            // With no list, no client is built and no polling loop started.
            if (list == null)
            {
                return;
            }
            // Unlike Connect, Collect disposes and replaces every existing client, including those
            // Connect created, before starting polling.
            foreach (Equipment equipment in list)
            {
                if (equipment.CommunicationClient != null)
                {
                    // The old client is released before a new one is assigned to the same
                    // property.
                    equipment.CommunicationClient.Dispose();
                }
                //根据类型生成通信类
                if (equipment.EquipType == EquipType.ModbusTcp)
                {
                    equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, false);
                }
                else if (equipment.EquipType == EquipType.ModbusUDP)
                {
                    equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, true);
                }
                else if (equipment.EquipType == EquipType.ModbusRTU)
                {
                    equipment.CommunicationClient = new ModbusCommunicationClient(equipment.SerialPort, equipment.SlaveId, equipment.BaudRate,equipment.StopBits,equipment.Parity, equipment.HighLowBit);
                }
                else if (equipment.EquipType == EquipType.BeckhoffPLC)
                {
                    equipment.CommunicationClient = new BeckhoffCommunicationClient(equipment.IP, equipment.Port);
                }
                else if (equipment.EquipType == EquipType.OpcUa)
                {
                    equipment.CommunicationClient = new OpcUaCommunicationClient(equipment.IP, equipment.Port, equipment.IsUserToken, equipment.UserName, equipment.Password);
                }
                else if (equipment.EquipType == EquipType.FinsTcp)
                {
                    equipment.CommunicationClient = new FinsTcpCommunicationClient(equipment.IP, equipment.Port);
                }
                else if (equipment.EquipType == EquipType.IniFile)
                {
                    equipment.CommunicationClient = new IniFileCommunicationClient(equipment.IniFilePath, equipment.Section);
                }
                else if (equipment.EquipType == EquipType.SharedMemory)
                {
                    equipment.CommunicationClient = new SharedMemoryCommunicationClient(equipment.MemoryName, equipment.Capacity);
                }
                //绑定数据改变事件
                if (equipment.Nodes != null)
                {
                    foreach (var node in equipment.Nodes)
                    {
                        // The handler is removed before it is added, so calling Collect again does
                        // not raise NodeValueChanged twice per change.
                        node.PropertyChanged -= NodeValueChanged;
                        node.PropertyChanged += NodeValueChanged;
                    }
                }

                // Connect and subscription failures are logged and swallowed, so the polling loop
                // below is started even for equipment that did not connect.
                try
                {
                    equipment.CommunicationClient.Connect();
                    //OPC和ADS变量订阅即可
                    if (equipment.EquipType == EquipType.BeckhoffPLC || equipment.EquipType == EquipType.OpcUa)
                    {
                        //订阅
                        equipment.CommunicationClient.ReceiveNotifications(equipment.Nodes.ToList());

                    }
                }
                catch (Exception ex)
                {
                    logger.Write(StringTable.GetString101() + equipment.Name + StringTable.GetString156() + ex.Message, LogLevel.Information);
                }
                //取消执行 
                if (equipment.cancellationSource != null)
                {
                    // The previous polling loop of this equipment is cancelled first, so repeated
                    // Collect calls leave one active loop per equipment.
                    equipment.cancellationSource.Cancel();
                    equipment.cancellationSource = null;
                }
                //重新执行任务
                equipment.cancellationSource = new CancellationTokenSource();    
                // The token goes to StartNew, so a loop cancelled before it starts never runs, and
                // into RunPollingLoop, which receives it to stop on cancellation. Only Collect
                // starts these per-equipment loops; Connect does not.
                equipment.taskFactory.StartNew(
                    () => equipment.RunPollingLoop(equipment.cancellationSource.Token),
                    equipment.cancellationSource.Token
                   );
            }
        }

        /// <summary>
        /// 销毁所有设备
        /// 程序退出时调用
        /// </summary>
        public void Dispose()
        {
            // A second Dispose finds list null and does nothing.
            if (list != null)
            {
                // The reconnect loop stops at the end of its current pass.
                pollCancellation.Cancel();
                foreach (var equipment in list)
                {
                    // Equipment that never went through Collect, or whose client was dropped, may
                    // have no token source or client; the rest are still released.
                    equipment.cancellationSource?.Cancel();
                    equipment.cancellationSource = null;
                    equipment.CommunicationClient?.Dispose();
                }
                // After this, list is null. Any later call that enumerates list throws.
                list = null;
            }          
        }

        /// <summary>
        /// 重连进程
        /// </summary>
        private void Retrieve()
        { 
            // The token is checked only here, so after cancellation the loop can still finish its
            // current pass and the 2-second sleep before it ends.
            while (!pollCancellation.Token.IsCancellationRequested)
            {              
                // Enumerates a copy of list, so equipment added or removed from another thread
                // during a pass is taken up on the next pass. Dispose cancels the loop before it
                // sets list to null.
                foreach (Equipment equipment in list.ToList())
                {                    
                    // Each equipment has its own try, so a failure on one only updates that
                    // equipment's counters, and the pass moves on to the next.
                    try
                    {                       
                        // There are three paths. A client that exists but is disconnected is
                        // reconnected. A missing client is built from EquipType. A connected
                        // equipment is probed by reading its first node.
                        if (equipment.CommunicationClient == null || !equipment.Connected)
                        {
                            //重连清空
                            if (equipment.CommunicationClient != null)
                            {
                                // Marked disconnected up front, so a failing Connect below leaves
                                // Connected false for the outer catch.
                                equipment.Connected = false;
                                try
                                {
                                    // Only ModbusTcp gets a new client object here; every other
                                    // type retries Connect on its existing client.
                                    if (equipment.EquipType == EquipType.ModbusTcp)
                                    {
                                        equipment.CommunicationClient?.Dispose();
                                        equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, false);
                                    }
                                }                            
                                catch
                                {
                                    // This catch covers only the dispose and rebuild step. The
                                    // Connect below is attempted either way, and if it throws, the
                                    // outer catch counts the failure.
                                    logger.Write(StringTable.GetString101()  + equipment.Name + StringTable.GetString221(), LogLevel.Information);
                                }
                                // Connected mirrors the client after the attempt, and a success
                                // clears the client's failure counter.
                                equipment.CommunicationClient.Connect();
                                equipment.Connected = equipment.CommunicationClient.Connected;
                                if (equipment.Connected)
                                { 
                                    equipment.CommunicationClient.ReconnectTime = 0; 
                                }
                            }
                            else
                            {
                                //重新生成实体
                                if (equipment.EquipType == EquipType.ModbusTcp)
                                {
                                    // Same type-to-client mapping as Connect and Collect. For a
                                    // type outside these branches the client stays null, and the
                                    // Connect below throws into the outer catch.
                                    equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, false);
                                }
                                else if (equipment.EquipType == EquipType.ModbusUDP)
                                {
                                    equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, true);
                                }
                                else if (equipment.EquipType == EquipType.ModbusRTU)
                                {
                                    equipment.CommunicationClient = new ModbusCommunicationClient(equipment.SerialPort, equipment.SlaveId, equipment.BaudRate,equipment.StopBits,equipment.Parity, equipment.HighLowBit);
                                }
                                else if (equipment.EquipType == EquipType.BeckhoffPLC)
                                {
                                    equipment.CommunicationClient = new BeckhoffCommunicationClient(equipment.IP, equipment.Port);
                                }
                                else if (equipment.EquipType == EquipType.OpcUa)
                                {
                                    equipment.CommunicationClient = new OpcUaCommunicationClient(equipment.IP, equipment.Port, equipment.IsUserToken, equipment.UserName, equipment.Password);
                                }
                                else if (equipment.EquipType == EquipType.FinsTcp)
                                {
                                    equipment.CommunicationClient = new FinsTcpCommunicationClient(equipment.IP, equipment.Port);
                                }
                                else if (equipment.EquipType == EquipType.IniFile)
                                {
                                    equipment.CommunicationClient = new IniFileCommunicationClient(equipment.IniFilePath, equipment.Section);
                                }
                                else if (equipment.EquipType == EquipType.SharedMemory)
                                {
                                    equipment.CommunicationClient = new SharedMemoryCommunicationClient(equipment.MemoryName, equipment.Capacity);
                                }
                                //重连
                                equipment.CommunicationClient.Connect();
                                // When this connect succeeds, the next pass takes the probe
                                // branch.
                                equipment.Connected = equipment.CommunicationClient.Connected;
                            }
                        }
                        else
                        {
                            //正常连接时读取首个点位检测连接
                            try
                            {
                                // Equipment with no nodes are never probed, and they keep
                                // Connected true while in this branch.
                                if (equipment.Nodes != null && equipment.Nodes.Any())
                                {
                                    
                                    // Reading the first node serves as the connection test; a
                                    // successful read marks the equipment connected and clears its
                                    // failure counter.
                                    equipment.CommunicationClient.ReadValue(equipment.Nodes[0]);
                                    equipment.Connected = true;
                                    equipment.CommunicationClient.ReconnectTime = 0;
                                }                                
                            }
                            catch (Exception ex)
                            {
                                // Probe failures are handled here and not rethrown, so they never
                                // reach the outer catch or ExceptionCount.
                                equipment.Connected = false;
                                logger.Write(StringTable.GetString222()+ ex.Message, LogLevel.Information);

                                if (equipment.CommunicationClient != null)
                                {
                                    // ReconnectTime counts consecutive probe failures; any
                                    // successful probe or recovery resets it to 0.
                                    equipment.CommunicationClient.ReconnectTime++;
                                }
                                //ads通信不了时
                                if (ex.Message.Contains(StringTable.GetString214()))
                                {
                                    // The first message pattern is the same one ReadData treats as
                                    // a lost connection. One reconnect on the existing client is
                                    // tried, and any failure is ignored.
                                    equipment.Connected = false;                                    
                                    try
                                    {
                                        equipment.CommunicationClient.Connect();
                                    }
                                    catch
                                    {
                                        
                                    }
                                }
                                //Modbus连接被关闭时
                                else if (ex.Message.Contains(StringTable.GetString216()) || ex.Message.Contains(StringTable.GetString223()))
                                {
                                    // The second or third pattern triggers recovery: ModbusTcp
                                    // gets a fresh client, other types reconnect the existing one.
                                    // ReconnectTime resets only if Connect does not throw.
                                    equipment.Connected = false;
                                    try
                                    {
                                        // The rebuild here uses the same ModbusTcp constructor
                                        // arguments as Connect.
                                        if (equipment.EquipType == EquipType.ModbusTcp)
                                        {
                                            equipment.CommunicationClient?.Dispose();
                                            equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, false);
                                        }
                                        
                                        equipment.CommunicationClient.Connect();
                                        equipment.CommunicationClient.ReconnectTime = 0;
                                    }
                                    catch
                                    {
                                        
                                    }
                                }
                                //二小次重连失败后，重新生成通讯实体
                                if (equipment.CommunicationClient != null && equipment.CommunicationClient.ReconnectTime > 2)
                                {
                                    // The client is rebuilt after more than two counted failures.
                                    // Starting from 0, three consecutive failed probes raise
                                    // ReconnectTime to 3, and the third triggers it, unless a
                                    // message branch above already reset the counter to 0 on a
                                    // successful reconnect.
                                    equipment.Connected = false;
                                    try
                                    {
                                        // Only ModbusTcp and OpcUa clients are recreated; other
                                        // types just retry Connect on the client they have.
                                        if (equipment.EquipType == EquipType.ModbusTcp)
                                        {
                                            equipment.CommunicationClient?.Dispose();
                                            equipment.CommunicationClient = new ModbusCommunicationClient(equipment.IP, equipment.Port, equipment.SlaveId, equipment.HighLowBit, false);
                                        }
                                        else if (equipment.EquipType == EquipType.OpcUa)
                                        {
                                            equipment.CommunicationClient?.Dispose();
                                            equipment.CommunicationClient = new OpcUaCommunicationClient(equipment.IP, equipment.Port, equipment.IsUserToken, equipment.UserName, equipment.Password);
                                        }
                                       
                                        equipment.CommunicationClient.Connect();
                                        equipment.CommunicationClient.ReconnectTime = 0;
                                    }
                                    catch
                                    {
                                        
                                    }
                                }

                                // After all recovery attempts, Connected copies the client's
                                // state. If any reconnect worked, the next pass goes back to
                                // probing.
                                if (equipment.CommunicationClient != null)
                                {
                                    equipment.Connected = equipment.CommunicationClient.Connected;
                                }
                                else
                                {
                                    equipment.Connected = false;
                                }
                            }
                            // Reached whether or not the probe succeeded, because probe failures
                            // are caught above. ExceptionCount therefore counts only consecutive
                            // failures from the reconnect and rebuild paths.
                            equipment.ExceptionCount = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the reconnect and rebuild paths land here. Each one
                        // marks the equipment disconnected and adds to both counters, so the next
                        // pass retries.
                        equipment.Connected = false;
                        equipment.ExceptionCount++;
                        if (equipment.CommunicationClient != null)
                        {
                            equipment.CommunicationClient.ReconnectTime++;
                        }
                        //没10次写入一个日志
                        if (equipment.ExceptionCount % 10 == 0)
                        {
                            // Only every tenth consecutive failure is logged: counts 10, 20 and 30
                            // write a line, while 1 to 9 and 11 to 19 stay silent.
                            logger.Write(StringTable.GetString101() + equipment.Name + StringTable.GetString156()+ ex.Message, LogLevel.Information);
                        }
                    }
                }
                //休息2秒
                Thread.Sleep(2000);
            }
        }

    }

    

}
