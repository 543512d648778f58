// Stand-in for the LibUA OPC UA client (LibUA.Client), which no package registry here serves. An OPC UA
// stack and its server are out of reach, so this is a plain stand-in written from OpcUaClient's calls:
// its "server" is an in-process address space per target and port, shared by every client of it.
// ns=0;i=2256 (server status) reads Good; a written node reads back what was written; an unknown node
// reads BadNodeIdUnknown; a monitored item is notified through NotifyDataChangeNotifications when its
// node is written; a user-name token needs a user name.
using System.Collections.Generic;
using System.Linq;
using LibUA.Core;

namespace LibUA
{
    public class Client
    {
        private readonly string target;
        private readonly int port;
        private AddressSpace space;
        private bool sessionActive;
        private readonly HashSet<uint> subscriptions = new HashSet<uint>();

        /// <summary>
        /// timeout and maxMessageSize are discarded and no socket is opened, whereas the LibUA
        /// client applies them to its TCP connection.
        /// </summary>
        public Client(string target, int port, int timeout, int maxMessageSize)
        {
            this.target = target;
            this.port = port;
        }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Always returns Good with no network traffic, so the connection failures a real server or
        /// network can cause never happen here.
        /// </summary>
        public StatusCode Connect()
        {
            space = AddressSpace.For(target + ":" + port);
            IsConnected = true;
            return StatusCode.Good;
        }

        public StatusCode Disconnect()
        {
            space?.RemoveMonitoredItems(this);
            subscriptions.Clear();
            sessionActive = false;
            IsConnected = false;
            return StatusCode.Good;
        }

        public StatusCode OpenSecureChannel(MessageSecurityMode messageSecurityMode, SecurityPolicy securityPolicy, byte[] serverCert)
        {
            return IsConnected ? StatusCode.Good : StatusCode.BadNotConnected;
        }

        public StatusCode FindServers(out ApplicationDescription[] results, string[] localeIds)
        {
            results = new[] { new ApplicationDescription("urn:" + target + ":" + port, null, new LocalizedText("Server"), ApplicationType.Client, null, null, null) };
            return OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
        }

        public StatusCode GetEndpoints(out EndpointDescription[] endpointDescs, string[] localeIds)
        {
            endpointDescs = new[]
            {
                new EndpointDescription
                {
                    // A fixed list: one endpoint with no URL or security settings, offering
                    // anonymous policy "0" and user-name policy "1", where a real server reports
                    // the endpoints it is configured with.
                    UserIdentityTokens = new[] { new UserTokenPolicy("0", UserTokenType.Anonymous), new UserTokenPolicy("1", UserTokenType.UserName) }
                }
            };
            return OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
        }

        public StatusCode CreateSession(ApplicationDescription clientDesc, string sessionName, int requestedSessionTimeout)
        {
            return OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
        }

        /// <summary>
        /// CreateSession is not required first and no password is checked, unlike an OPC UA server,
        /// which refuses activation without a created session or with wrong credentials.
        /// </summary>
        public StatusCode ActivateSession(object identityToken, string[] localeIDs)
        {
            if (!IsConnected)
            {
                return StatusCode.BadNotConnected;
            }
            if (identityToken is UserIdentityUsernameToken user && string.IsNullOrEmpty(user.Username))
            {
                return StatusCode.BadIdentityTokenInvalid;
            }
            sessionActive = true;
            return StatusCode.Good;
        }

        public StatusCode Read(ReadValueId[] readValueIds, out DataValue[] results)
        {
            results = null;
            if (!sessionActive)
            {
                return StatusCode.BadSessionNotActivated;
            }
            results = readValueIds.Select(r => space.Read(r.NodeId)).ToArray();
            return StatusCode.Good;
        }

        public StatusCode Write(WriteValue[] writeValues, out uint[] results)
        {
            results = null;
            if (!sessionActive)
            {
                return StatusCode.BadSessionNotActivated;
            }
            // Writing a node that does not exist creates it and gives Good, whereas an OPC UA
            // server answers BadNodeIdUnknown for a node it lacks.
            results = writeValues.Select(w => (uint)space.Write(w.NodeId, w.Value)).ToArray();
            return StatusCode.Good;
        }

        public StatusCode CreateSubscription(double requestedPublishingInterval, uint maxNotificationsPerPublish, bool publishingEnabled, byte priority, out uint result)
        {
            result = 0;
            if (!sessionActive)
            {
                return StatusCode.BadSessionNotActivated;
            }
            result = space.NewId();
            subscriptions.Add(result);
            return StatusCode.Good;
        }

        public StatusCode SetPublishingMode(bool publishingEnabled, uint[] subscriptionIds, out uint[] results)
        {
            results = subscriptionIds.Select(id => (uint)(subscriptions.Contains(id) ? StatusCode.Good : StatusCode.BadSubscriptionIdInvalid)).ToArray();
            return sessionActive ? StatusCode.Good : StatusCode.BadSessionNotActivated;
        }

        public StatusCode ModifySubscription(uint subscriptionId, double requestedPublishingInterval, uint maxNotificationsPerPublish, bool publishingEnabled, byte priority, out uint revisedPublishingInterval)
        {
            revisedPublishingInterval = (uint)requestedPublishingInterval;
            return subscriptions.Contains(subscriptionId) ? StatusCode.Good : StatusCode.BadSubscriptionIdInvalid;
        }

        public StatusCode CreateMonitoredItems(uint subscriptionId, TimestampsToReturn timestampsToReturn, MonitoredItemCreateRequest[] requests, out MonitoredItemCreateResult[] results)
        {
            results = null;
            if (!subscriptions.Contains(subscriptionId))
            {
                return StatusCode.BadSubscriptionIdInvalid;
            }
            // Sampling interval, filter and queue size are ignored, and nothing is sent at
            // creation, whereas in OPC UA a Reporting item first reports the node's current value.
            results = requests.Select(r => space.Monitor(this, subscriptionId, r)).ToArray();
            return StatusCode.Good;
        }

        public StatusCode DeleteSubscription(uint[] subscriptionIds, out uint[] results)
        {
            results = subscriptionIds.Select(id => (uint)(subscriptions.Remove(id) ? StatusCode.Good : StatusCode.BadSubscriptionIdInvalid)).ToArray();
            space?.RemoveMonitoredItems(this, subscriptionIds);
            return StatusCode.Good;
        }

        public virtual void NotifyDataChangeNotifications(uint subscrId, uint[] clientHandles, DataValue[] notifications)
        {
        }

        public virtual void NotifyEventNotifications(uint subscrId, uint[] clientHandles, object[][] notifications)
        {
        }

        /// <summary>
        /// 进程内的服务器地址空间（每个 目标:端口 一个）
        /// </summary>
        private class AddressSpace
        {
            private static readonly Dictionary<string, AddressSpace> spaces = new Dictionary<string, AddressSpace>();
            /// <summary>
            /// The server status node holds the integer 0 here, not the ServerStatus structure that
            /// an OPC UA server returns for this node.
            /// </summary>
            private readonly Dictionary<string, object> values = new Dictionary<string, object> { { "ns=0;i=2256", 0 } };
            private readonly List<MonitoredItem> monitoredItems = new List<MonitoredItem>();
            private uint lastId;

            public static AddressSpace For(string endpoint)
            {
                lock (spaces)
                {
                    if (!spaces.TryGetValue(endpoint, out AddressSpace space))
                    {
                        space = new AddressSpace();
                        spaces.Add(endpoint, space);
                    }
                    return space;
                }
            }

            public uint NewId()
            {
                lock (this)
                {
                    return ++lastId;
                }
            }

            public DataValue Read(NodeId nodeId)
            {
                lock (this)
                {
                    if (nodeId != null && values.TryGetValue(nodeId.ToString(), out object value))
                    {
                        return new DataValue(value, StatusCode.Good);
                    }
                }
                return new DataValue(null, StatusCode.BadNodeIdUnknown);
            }

            public StatusCode Write(NodeId nodeId, DataValue value)
            {
                if (nodeId == null)
                {
                    return StatusCode.BadNodeIdUnknown;
                }
                List<MonitoredItem> notified;
                lock (this)
                {
                    values[nodeId.ToString()] = value.Value;
                    notified = monitoredItems.Where(m => m.Node == nodeId.ToString()).ToList();
                }
                foreach (var item in notified)
                {
                    // Called synchronously on the writing thread, once for every write, instead of
                    // arriving through Publish responses as in OPC UA.
                    item.Client.NotifyDataChangeNotifications(item.SubscriptionId, new[] { item.ClientHandle }, new[] { new DataValue(value.Value, StatusCode.Good) });
                }
                return StatusCode.Good;
            }

            public MonitoredItemCreateResult Monitor(Client client, uint subscriptionId, MonitoredItemCreateRequest request)
            {
                if (request.ItemToMonitor.NodeId == null)
                {
                    return new MonitoredItemCreateResult(StatusCode.BadNodeIdUnknown, 0);
                }
                lock (this)
                {
                    if (request.Mode == MonitoringMode.Reporting)
                    {
                        monitoredItems.Add(new MonitoredItem
                        {
                            Client = client,
                            SubscriptionId = subscriptionId,
                            ClientHandle = request.RequestedParameters.ClientHandle,
                            Node = request.ItemToMonitor.NodeId.ToString()
                        });
                    }
                    return new MonitoredItemCreateResult(StatusCode.Good, ++lastId);
                }
            }

            public void RemoveMonitoredItems(Client client, uint[] subscriptionIds = null)
            {
                lock (this)
                {
                    monitoredItems.RemoveAll(m => m.Client == client && (subscriptionIds == null || subscriptionIds.Contains(m.SubscriptionId)));
                }
            }
        }

        private class MonitoredItem
        {
            public Client Client;
            public uint SubscriptionId;
            public uint ClientHandle;
            public string Node;
        }
    }
}
