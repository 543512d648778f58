/*
 * Reads and writes PLC variables over TwinCAT ADS through one TcAdsClient, which the constructor
 * creates and Connect opens. Each read or write builds a symbol path, gets a variable handle, and
 * converts between the node's DataType and a .NET type. It frees the handle in a finally block.
 * ReceiveNotifications registers change notifications for subscribed nodes, and
 * AdsNotificationEvent finds each node by name and writes the value into it.
 */
using Galvolor.Scada.App.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Ads;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 倍福的通信方式
    /// </summary>
    public   class BeckhoffCommunicationClient : ICommunicationClient
    {
        /// <summary>
        /// 倍福的设备ID 例如：192.168.11.101.1.1
        /// </summary>
        string _ID = null; 
        int _Port;
        private TcAdsClient _tcAds;
        public BeckhoffCommunicationClient(string netID, int port)
        {
            // The net ID and port are only stored here and passed to TcAdsClient.Connect later, so
            // Connect must run before any read or write.
            _ID = netID;
            _Port = port;
            _tcAds = new TcAdsClient();
            _tcAds.Synchronize = false;
        }
        public void Connect()
        { 
            _tcAds.Connect(_ID, _Port);
        }
        public bool Connected
        {
            get  
            {
                try
                { 
                    var stateInfo = _tcAds.ReadState(); 
                    // Any ADS state other than Run counts as disconnected, and any exception from
                    // ReadState also yields false, so callers never see an exception from this
                    // property.
                    return    stateInfo.AdsState== AdsState.Run; 
                }
                catch
                {
                    return false; 
                }
            }
        }

        public int ReconnectTime
        {
            get  
            {
                return reconnectTime;
            }
            set
            {
                reconnectTime = value; ;
            }
        }

        public void ReadValue(Node node)
        {
            string varible = "";
                // The program name and identifier are joined with no separator, so any dot between
                // them must already be in one of the two strings.
                varible = ScadaSystem.PlcProgramName + node.StringIdentifier;
            var hVar = _tcAds.CreateVariableHandle(varible);
            try
            {
            if (!(node.IsArrary))
            {
                if (node.DataType == DataType.String)
                {
                    // A zero or negative StringLength falls back to 80, so a node with
                    // StringLength 0 is read as an 80-character string.
                    int strLength = node.StringLength <= 0 ? 80 : node.StringLength;
                    node.Value = _tcAds.ReadAny(hVar, typeof(string), new int[] { strLength });
                }
                else
                {
                    // SByte is read as Int16, the same substitution the array branch below uses,
                    // and Float by its System type name, Single.
                    string type = node.DataType.ToString() == "SByte" ? "Int16" : node.DataType == DataType.Float ? "Single" : node.DataType.ToString();
                    var targetType = System.Type.GetType("System." + type);
                    node.Value = _tcAds.ReadAny(hVar, targetType);
                }
            }
            else
            {
                if (node.DataType == DataType.String)
                {
                    int strLength = node.StringLength <= 0 ? 80 : node.StringLength;
                    // For string arrays ReadAny gets the per-element length followed by the
                    // element count, e.g. { 80, 10 } for ten strings of the default length.
                    node.Value = _tcAds.ReadAny(hVar, typeof(string[]), new int[] { strLength, node.ArraryLength });
                }
                else
                {
                    string type = node.DataType.ToString();
                    //SByte类型直接传入不行，调用的时候把Int16作为数组传进去，倍福会转成正Int16的数组
                    type = type == "SByte" ? "Int16" : type == "Float" ? "Single" : type;
                    // For example, DataType Int32 becomes System.Int32[], and ArraryLength is
                    // passed as the element count.
                    var targetType = System.Type.GetType("System." + type).MakeArrayType();
                    node.Value = _tcAds.ReadAny(hVar, targetType, new int[] { node.ArraryLength });
                }
            }
            }
            finally
            {
                // The handle is released whether or not the read succeeds.
                _tcAds.DeleteVariableHandle(hVar);
            }
        }

        public void ReceiveNotifications(List<Node> nodes)
        {
            _tcAds.AdsNotificationEx += AdsNotificationEvent;
            notificationHandles = new Dictionary<string, int>();
            // The list is in place before the first registration, so a notification that arrives
            // right away finds its node.
            _nodes = nodes;
            try
            {
                foreach (var node in nodes)
                {
                    if (node.CollectDataType == CollectDataType.Subscribe)
                    {
                        string varible = ScadaSystem.PlcProgramName + node.StringIdentifier;
                        // The node name is passed as user data, and AdsNotificationEvent matches
                        // on it. OnChange with a 200 ms cycle time and zero max delay reports
                        // value changes. A repeated node name makes Add throw, and the finally
                        // block still removes the handles added so far.
                        int notificationHandle = _tcAds.AddDeviceNotificationEx(varible, AdsTransMode.OnChange, 200, 0, node.Name, Type.GetType("System." + (node.DataType == DataType.Float ? "Single" : node.DataType.ToString())));
                        notificationHandles.Add(node.Name, notificationHandle);
                    }
                }
               // The registrations stay active only for this one-second pause. After it, the
               // finally block deletes every handle and detaches the handler.
               Thread.Sleep(1000);
            }
            finally
            {
                foreach (var handle in notificationHandles)
                {
                    _tcAds.DeleteDeviceNotification(handle.Value);
                }
                _tcAds.AdsNotificationEx -= AdsNotificationEvent;
            }
        }

        private void AdsNotificationEvent(object sender, AdsNotificationExEventArgs e)
        {
            // Finds the node by the name stored as user data at registration, then stores the
            // value and marks the node as collected.
            var selectItem = _nodes.Where(x => x.Name == (string)e.UserData).First();
            selectItem.Value = e.Value;
            selectItem.IsCollectSuccess = true;
        }

        List<Node> _nodes;
        private Dictionary<string, int> notificationHandles;
        private int reconnectTime;

        public void Write<T>(Node node, T value)
        {
            string varible = "";
                varible = ScadaSystem.PlcProgramName + node.StringIdentifier;
            var hVar = _tcAds.CreateVariableHandle(varible);
            try
            {
            //写入字符串类型
            if (node.DataType == DataType.String)
            {
                //若设置默认80.写入字符串时需要设置为 80 
                int strLength = node.StringLength <= 0 ? 80 : node.StringLength;
                // String writes pass the same length arguments as ReadValue, and the array form
                // adds the element count. Other types go to WriteAny with no conversion based on
                // node.DataType.
                if (node.IsArrary)
                    _tcAds.WriteAny(hVar, value, new int[] { strLength, node.ArraryLength });
                else _tcAds.WriteAny(hVar, value, new int[] { strLength });
            }
            else
            _tcAds.WriteAny(hVar, value);
            }
            finally
            {
                _tcAds.DeleteVariableHandle(hVar);
            }
        } 
        public void Dispose()
        {
          
            // After Dispose the underlying client is null, so this instance cannot be connected or
            // used again.
            _tcAds.Dispose();
            _tcAds = null;
        }
    }
}
