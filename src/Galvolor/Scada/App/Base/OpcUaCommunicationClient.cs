/*
 * Adapts an OPC UA client to the ICommunicationClient shape used for nodes, addressing each node
 * by its StringIdentifier. Reads and subscription callbacks push values into Node.Value, so Node's
 * change handling runs. Writes go straight to the server, and their status is checked.
 */
using LibUA;
using LibUA.Core;
using System;
using System.Collections.Generic;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// OpcUa通讯客户端
    /// 如果是订阅服务，请在开启服务前调用ReceiveNotifications方法
    /// </summary>
    public class OpcUaCommunicationClient : ICommunicationClient, IDisposable
    {
        private OpcUaClient client;
        public OpcUaCommunicationClient(string ip, int port,bool isUserToken, string username = null, string password = null)
        {
            client = new OpcUaClient(ip, port,200);
            // With isUserToken set, both username and password must be non-empty, or the
            // constructor throws before any identity is set; without it, the credentials are
            // ignored.
            if (isUserToken)
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    throw new Exception("需要用户名和密码");
                }
                client.UserIdentity = new UserIdentity(username, password);
            }
            
        }
        public bool Connected { get { return client.IsConnected; } }
        public void Connect()
        {
            client.ConnectServer();
        }
        public void Dispose()
        {
            client.Dispose();
        }
        private int reconnectTime;
        public int ReconnectTime { get => reconnectTime; set => reconnectTime = value; }
        public void ReadValue(Node node)
        {
            if (string.IsNullOrEmpty(node.StringIdentifier))
            {

                throw new ArgumentNullException(nameof(node.StringIdentifier));
            }
            // Assigning Value runs Node's change detection, so an unchanged reading raises no
            // events.
            node.Value = client.Read(node.StringIdentifier);
        }

        public void ReceiveNotifications(List<Node> nodes)
        {
            foreach (var item in nodes)
            {
                // Only Subscribe nodes are registered. Each callback writes into its own node, so
                // updates go through the same Value setter as reads.
                if (item.CollectDataType==CollectDataType.Subscribe)
                {
                    client.AddSubscription(item.StringIdentifier, v => { item.Value = v; });
                }
            }
        }

        public void Write<T>(Node node, T value)
        {
            if (string.IsNullOrEmpty(node.StringIdentifier))
            {
                throw new ArgumentNullException(nameof(node.StringIdentifier));
            }
            // An array node needs an array value whose length equals ArraryLength: with
            // ArraryLength 4, an int[3] is rejected before anything is sent.
            if (node.IsArrary)
            {
                var type = value.GetType();
                if (!type.IsArray)
                {
                    throw new Exception("写数组时,写入值需要为数组类型");
                }
                // Reads the array's Length by reflection.
                var count = type.InvokeMember("Length", System.Reflection.BindingFlags.GetProperty, null, value, null);
                if (!(count is int) || (int)count != node.ArraryLength)
                {
                    throw new Exception("写入值的数组长度需要与节点设置的一致");
                }
            }
            // Any status other than Good becomes an exception carrying the node name. node.Value
            // is not updated by a write.
            var result = client.Write(node.StringIdentifier, value);
            if (result!= StatusCode.Good)
            {
                throw new Exception("写入节点:"+node.Name+"失败.原因:"+ result.ToString());
            }
        }
    }
}
