/*
 * Wraps the base OPC UA client in a string-based connect, read, write and subscribe API.
 * ConnectServer opens an unsecured channel, creates a session and activates it anonymously or with
 * the username and password in UserIdentity, then replays any stored monitored items. Read and
 * Write parse each node-id string with NodeId.TryParse and target the Value attribute. WriteObject
 * uses reflection to turn public writable properties into child node paths, guided by
 * OpcUaNodeAttribute. Subscriptions share m_subscriptionId, the handle-to-callback map and
 * MonitoredItemCreateList, and incoming data changes are routed back through that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using App.Strings;
using LibUA.Core;

namespace LibUA
{
    public class OpcUaClient : Client, IDisposable
    {
        /// <summary>
        /// Passes the target, port and timeout (default 200) to the base client together with a
        /// fixed 262144.
        /// </summary>
        public OpcUaClient(string target, int port, int timeout = 200) : base(target, port, timeout, 262144)
        {

        }

        /// <summary>
        /// Zero means no subscription has been created yet, and Disconnect only deletes a
        /// subscription when this is nonzero.
        /// </summary>
        private UInt32 m_subscriptionId = 0;
        private UserIdentity m_UserIdentity;
        /// <summary>
        /// Maps a monitored item's client handle to its callback. It stays null until the first
        /// subscription is set up. Handles are Count + 1, so they run 1, 2, 3 in order of
        /// registration.
        /// </summary>
        private System.Collections.Generic.IDictionary<UInt32, Action<object>> _clientHandlesCallback;
        /// <summary>
        /// Holds every registered request with its callback so CreateFirstSubscription can
        /// re-create them after each successful connect. AddSubscription appends to it.
        /// </summary>
        public System.Collections.Generic.IDictionary<MonitoredItemCreateRequest, Action<object>> MonitoredItemCreateList = null;
        /// <summary>
        /// 测试客户端连接是否打开
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {

                    // Returns early when the transport is down, so no request is sent.
                    if (!base.IsConnected)
                    {
                        return false;
                    }
                    // Probes a fixed namespace-0 node's Value. Only a Good service result counts
                    // as connected, so a session the server no longer accepts reads as false even
                    // while the socket is open.
                    var nodes = new ReadValueId[]
                {
                         new ReadValueId(new NodeId(0, 2256u), NodeAttribute.Value, null, new QualifiedName(0, null))
                };

                    DataValue[] results;
                    if (this.Read(nodes, out results) == StatusCode.Good)
                        return true;

                    return false;
                }
                catch (System.Exception)
                {

                    // Any failure during the probe is reported as disconnected, so this getter
                    // never throws.
                    return false;
                }
            }
        }

        /// <summary>
        /// Set this before connecting to log in by username. Leave it null for an anonymous
        /// session.
        /// </summary>
        public UserIdentity UserIdentity
        {
            get
            {
                return m_UserIdentity;
            }
            set
            {
                m_UserIdentity = value;
            }
        }
        /// <summary>
        ///连接 
        /// </summary>
        public LibUA.Core.StatusCode Connect()
        {
            // ConnectServer throws on transport or activation failure, so those exceptions reach
            // the caller instead of becoming BadNotConnected.
            return ConnectServer() ? StatusCode.Good : StatusCode.BadNotConnected;
        }
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <returns></returns>
        public bool ConnectServer()
        {
            var appDesc = new ApplicationDescription("urn:Unconfigured:Application",
                 "urn:Unconfigured:Application", new LocalizedText("Client"), ApplicationType.Client, null, null, null);
            ApplicationDescription[] servers;
            EndpointDescription[] endpoints;
            //连接状态如果是：已经连接，则重新断点后连接
            if (base.IsConnected)
            {
                // Drops any existing connection first, so the new channel and session start from
                // scratch.
                base.Disconnect();
            }

            var ret = base.Connect();
            if (ret == StatusCode.Good)
            {
                // Uses no message security. The endpoint list fetched here is needed later to
                // choose the user token policy.
                OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
                this.FindServers(out servers, new string[] { "en" });
                this.GetEndpoints(out endpoints, new string[] { "en" });
            }
            else
                throw new System.Exception("连接无效：" + ret.ToString());
            // A failed CreateSession returns false instead of throwing, unlike the transport and
            // activation failures.
            var retCreate = this.CreateSession(appDesc, StringTable.GetString157(), 120);
            if (retCreate == StatusCode.Good)
            {
                StatusCode ret2;
                if (this.UserIdentity == null)
                {
                    // First throws if no endpoint advertises an anonymous token, so the connect
                    // fails with an exception.
                    var loginPolicy = endpoints.First(e => e.UserIdentityTokens.Any(t => t.TokenType == UserTokenType.Anonymous)).UserIdentityTokens.First(t => t.TokenType == UserTokenType.Anonymous).PolicyId;
                    ret2 = this.ActivateSession(new UserIdentityAnonymousToken(StringTable.GetString96()), new string[] { "en" });
                }
                else
                {
                    // Takes the PolicyId of the first UserName token on the first endpoint that
                    // offers one, and throws if there is none. The password is sent as its UTF-8
                    // bytes.
                    var loginPolicy = endpoints.First(e => e.UserIdentityTokens.Any(t => t.TokenType == UserTokenType.UserName)).UserIdentityTokens.First(t => t.TokenType == UserTokenType.UserName).PolicyId;
                    ret2 = this.ActivateSession(new UserIdentityUsernameToken(loginPolicy, this.UserIdentity.UserName, System.Text.Encoding.UTF8.GetBytes(this.UserIdentity.Password), StringTable.GetString8()),
                       new string[] { "en" });
                }
                if (ret2 == StatusCode.Good)
                {
                    // Monitored items are replayed only after activation succeeds, because they
                    // need a live session.
                    CreateFirstSubscription();
                }
                else
                    throw new System.Exception("连接无效：" + ret2.ToString());
            }
            else
                return false;
            return true;
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="stringIdentity"></param>
        /// <returns></returns>
        public object Read(string stringIdentity)
        {
            var nodes = new ReadValueId[]
                {
                         new ReadValueId(NodeId.TryParse(stringIdentity), NodeAttribute.Value, null, new QualifiedName(0, null))
                };
            DataValue[] results;
            var ret = this.Read(nodes, out results);
            if (ret == StatusCode.Good)
            {
                // The value is returned when the item's status is absent or zero. Otherwise it
                // throws with that status name, so a Good service call can still throw for a
                // single bad node.
                if (results[0].StatusCode == null || results[0].StatusCode == 0)
                    return results[0].Value;
                throw new System.Exception("连接无效：" + ((StatusCode)results[0].StatusCode.Value).ToString());
            }
            else
                throw new System.Exception("读取无效：" + ret.ToString());
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="stringIdentityArr"></param>
        /// <returns></returns>
        public object[] Read(string[] stringIdentityArr)
        {
            // Builds one request per string, keeping input order, so results line up index by
            // index.
            var nodes = new ReadValueId[stringIdentityArr.Length];
            int index = 0;
            foreach (var one in stringIdentityArr)
            {
                nodes[index] = new ReadValueId(NodeId.TryParse(one), NodeAttribute.Value, null, new QualifiedName(0, null));
                index++;
            }

            DataValue[] results = null;
            // Per-item status codes are not checked here, so a failed node yields whatever Value
            // it carries. A failed service call returns null rather than throwing, unlike the
            // single-node Read.
            if (this.Read(nodes, out results) == StatusCode.Good)
            {
                var value = new object[results.Length];
                for (int i = 0; i < results.Length; i++)
                {
                    value[i] = results[i].Value;
                }
                return value;
            }
            return null;
        }
        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="stringIdentity"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public LibUA.Core.StatusCode Write(string stringIdentity, object value)
        {
            // The DataValue is stamped Good with the local DateTime.Now.
            var nodes = new WriteValue[]
              {
                        new WriteValue (NodeId.TryParse(stringIdentity), NodeAttribute.Value, null,
                        new DataValue(value,StatusCode.Good, DateTime.Now))
              };
            uint[] statusCodes;
            var ret = this.Write(nodes, out statusCodes);
            // When the service call succeeds, the first per-item status replaces it, so the caller
            // sees a node-level rejection.
            if (ret == StatusCode.Good)
            {
                if (statusCodes != null && statusCodes.Length > 0)
                    ret = (StatusCode)statusCodes[0];
            }
            return ret;

        }
        /// <summary>
        /// 主动断开连接
        /// </summary>
        public LibUA.Core.StatusCode Disconnect()
        {
            // The per-item results of the delete are ignored, and the base disconnect always runs.
            if (m_subscriptionId != 0)
            {
                uint[] results;
                this.DeleteSubscription(new uint[] { m_subscriptionId }, out results);
            }
            return base.Disconnect();
        }
        /// <summary>
        /// Disposing just disconnects, including deleting any active subscription.
        /// </summary>
        public void Dispose()
        {
            this.Disconnect();
        }
        /// <summary>
        /// 写入数组的形式Write(new string[] { "ns=2;s=Channel1.Machine3.Var003" }, new object []{ v1});
        /// </summary>
        /// <param name="stringIdentityArr"></param>
        /// <param name="value"></param>
        /// <returns>true,表示全部成功</returns>
        public bool Write(string[] stringIdentityArr, object[] value)
        {
            // Values are matched by index, so value needs at least as many elements as
            // stringIdentityArr.
            var nodes = new WriteValue[stringIdentityArr.Length];
            int index = 0;
            foreach (var one in stringIdentityArr)
            {
                nodes[index] = new WriteValue(NodeId.TryParse(one), NodeAttribute.Value, null,
                        new DataValue(value[index], StatusCode.Good, DateTime.Now));
                index++;
            }
            uint[] statusCodes;
            var ret = this.Write(nodes, out statusCodes);
            // A null status array counts as success. A failed service call throws instead of
            // returning false.
            if (ret == StatusCode.Good)
            {
                //每个节点都写入成功才返回true
                return statusCodes == null || statusCodes.All(s => s == (uint)StatusCode.Good);
            }
            else
                throw new System.Exception("写入无效：" + ret.ToString());
        }
        /// <summary>
        /// 将单个对象映射到OPC服务器中
        /// </summary>
        /// <typeparam name="T">对象的类型名称</typeparam>
        /// <param name="stringIdentity">对象对应的OPC服务器路径</param>
        /// <param name="value">对象</param>
        /// <returns>true,表示全部成功</returns>
        public bool WriteObject<T>(string stringIdentity, T value)
        {
            var lstStr = new List<string>();
            var lstProperty = new List<PropertyInfo>();
            // Reflects over the compile-time type T, not the runtime type of value.
            var properties = typeof(T).GetProperties();
            foreach (var one in properties)
            {
                var attribute = (OpcUaNodeAttribute)one.GetCustomAttribute(typeof(OpcUaNodeAttribute));

                //只写的可以进来写入
                if (one.CanWrite)
                {
                    // A property is written when it has a setter and is not marked IgnoreNode. For
                    // example, "ns=2;s=Dev" and a property Speed with no attribute becomes
                    // "ns=2;s=Dev/Speed".
                    if (attribute == null || (attribute != null && !attribute.IgnoreNode))
                    {
                        string nodeName = (attribute != null && !String.IsNullOrEmpty(attribute.NodeName)) ? attribute.NodeName : one.Name;
                        lstStr.Add(stringIdentity + "/" + nodeName);
                        lstProperty.Add(one);
                    }
                }
            }

            var objValues = new object[lstStr.Count];
            for (int i = 0; i < lstStr.Count; i++)
            {
                // lstStr and lstProperty are filled in parallel, so index i pairs each path with
                // its property's current value.
                objValues[i] = lstProperty[i].GetValue(value);
            }
            // All properties go in one batched write, and the result is true only if every node
            // accepted its value.
            return this.Write(lstStr.ToArray(), objValues);
        }
        /// <summary>
        /// 将一组对象映射到OPC服务器中
        /// </summary>
        /// <typeparam name="T">对象的类型名称</typeparam>
        /// <param name="stringIdentity"></param>
        /// <param name="values">同类型对象的集合</param>
        /// <returns></returns>
        public bool WriteObject<T>(string stringIdentity, T[] values)
        {
            var lstStr = new List<string>();
            var lstProperty = new List<PropertyInfo>();
            var type = typeof(T);
            var properties = type.GetProperties();
            foreach (var one in properties)
            {
                var attribute = (OpcUaNodeAttribute)one.GetCustomAttribute(typeof(OpcUaNodeAttribute));
                if (one.CanWrite)
                {
                    if (attribute == null || (attribute != null && !attribute.IgnoreNode))
                    {
                        lstProperty.Add(one);
                    }
                }
            }
            //如果类的定义中有添加OPC的属性时，主体类型信息中的配置信息是无效的。
            var mainAttribute = (OpcUaNodeAttribute)type.GetCustomAttribute(typeof(OpcUaNodeAttribute));
            // When the class carries the attribute, its NodeName replaces the type name, even if
            // NodeName is empty or null.
            var typeName = type.Name;
            if (mainAttribute != null)
                typeName = mainAttribute.NodeName;

            var lstObjValues = new List<object>();
            for (int j = 0; j < values.Length; j++)
            {
                // Indices start at 0. For example, "ns=2;s=Line", type Motor, j = 1 and property
                // Speed give "ns=2;s=Line/Motor[1]/Speed".
                string parentNodeName = stringIdentity + "/" + typeName + "[" + j.ToString() + "]";
                var obj = values[j];
                foreach (var item in lstProperty)
                {
                    var attribute = (OpcUaNodeAttribute)item.GetCustomAttribute(typeof(OpcUaNodeAttribute));
                    string nodeName = (attribute != null && !String.IsNullOrEmpty(attribute.NodeName)) ? attribute.NodeName : item.Name;
                    lstStr.Add(parentNodeName + "/" + nodeName);
                    lstObjValues.Add(item.GetValue(obj));
                }
            }

            // Every property of every element goes out in one write call. An empty array produces
            // a write of zero nodes.
            return this.Write(lstStr.ToArray(), lstObjValues.ToArray());
        }
        /// <summary>
        /// Runs right after session activation and does nothing when no requests are stored. It
        /// uses the same subscription parameters as AddSubscription, then re-creates each stored
        /// monitored item in its own request.
        /// </summary>
        private void CreateFirstSubscription()
        {
            if (MonitoredItemCreateList == null || MonitoredItemCreateList.Count <= 0)
                return;
            _clientHandlesCallback = new Dictionary<uint, Action<object>>();
            var tmp = new Dictionary<MonitoredItemCreateRequest, Action<object>>();
            this.CreateSubscription(0, 1000, true, 0, out m_subscriptionId);
            uint[] ids;
            this.SetPublishingMode(true, new uint[] { m_subscriptionId }, out ids);
            uint revisedPublish;
            this.ModifySubscription(m_subscriptionId, 0.0, 100, true, 0, out revisedPublish);
            foreach (var one in this.MonitoredItemCreateList)
            {
                // The callback map is rebuilt with handles numbered from 1 in enumeration order.
                // Each request still carries the client handle it was built with in
                // AddSubscription.
                uint clienthandle = (UInt32)(_clientHandlesCallback.Count + 1);
                MonitoredItemCreateResult[] monitoredItems;
                this.CreateMonitoredItems(m_subscriptionId, Core.TimestampsToReturn.Both,
                    new MonitoredItemCreateRequest[]
                    { one.Key }
                    , out monitoredItems);
                _clientHandlesCallback.Add(clienthandle, one.Value);
                tmp.Add(one.Key, one.Value);
            }
            // Replaces the list with a rebuilt copy holding the same request and callback pairs.
            this.MonitoredItemCreateList = tmp;
        }
        /// <summary>
        /// 增加对指点点位进行订阅的内容
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="callback"></param>
        public void AddSubscription(string tag, Action<object> callback)
        {
            // A tag that parses to null is rejected before any server call.
            var nodeTag = NodeId.TryParse(tag);
            if (nodeTag == null)
                throw new System.Exception(tag + "解析失败错误");
            // Creates the subscription lazily when no callback map exists yet, that is, when no
            // items were replayed at connect.
            if (_clientHandlesCallback == null)
            {
                this.CreateSubscription(0, 1000, true, 0, out m_subscriptionId);
                uint[] ids;
                this.SetPublishingMode(true, new uint[] { m_subscriptionId }, out ids);
                uint revisedPublish;
                this.ModifySubscription(m_subscriptionId, 0.0, 100, true, 0, out revisedPublish);
            }
            if (_clientHandlesCallback == null)
                _clientHandlesCallback = new Dictionary<uint, Action<object>>();
            if (MonitoredItemCreateList == null)
                MonitoredItemCreateList = new System.Collections.Generic.Dictionary<MonitoredItemCreateRequest, Action<object>>();

            // The same handle goes into MonitoringParameters and the callback map, so
            // notifications can find their callback. For example, the third tag added gets handle
            // 3.
            var clienthandle = (UInt32)(_clientHandlesCallback.Count + 1);
            MonitoredItemCreateResult[] monitoredItems;
            // Samples every 100 with no filter and a queue size of 2.
            var objOne = new MonitoredItemCreateRequest(
                new ReadValueId(nodeTag, NodeAttribute.Value, null, default(QualifiedName)),
                MonitoringMode.Reporting,
                new MonitoringParameters(clienthandle,
                     (double)100, null, // filter, (optional)
                     (uint)2, // queue size
                     true)
                );
            this.CreateMonitoredItems(m_subscriptionId, Core.TimestampsToReturn.Both,
                   new MonitoredItemCreateRequest[] { objOne }
                   , out monitoredItems);
            _clientHandlesCallback.Add(clienthandle, callback);
            // Stored so the next ConnectServer re-creates this item.
            MonitoredItemCreateList.Add(objOne, callback);
        }
        /// <summary>
        /// clientHandles and notifications are parallel arrays. Unknown handles are skipped, and
        /// each callback receives only the raw Value, not the status or timestamps.
        /// </summary>
        public override void NotifyDataChangeNotifications(UInt32 subscrId, uint[] clientHandles, DataValue[] notifications)
        {
            for (var i = 0; i < clientHandles.Length; i++)
            {
                if (this._clientHandlesCallback.ContainsKey(clientHandles[i]))
                {
                    this._clientHandlesCallback[clientHandles[i]]?.Invoke(notifications[i].Value);
                }
            }
        }
        /// <summary>
        /// Event notifications are only written to the console, one line per client handle with its
        /// fields joined by commas.
        /// </summary>
        public override void NotifyEventNotifications(UInt32 subscrId, uint[] clientHandles, object[][] notifications)
        {
            for (var i = 0; i < clientHandles.Length; i++)
            {
                System.Console.WriteLine("Event {0}/{1} - {2}", subscrId, clientHandles[i], String.Join(",", notifications[i]));

            }
        }
    }
    /// <summary>
    /// 用户登录信息
    /// </summary>
    public class UserIdentity
    {
        string _UserName;

        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }
        string _Password;

        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }
        /// <summary>
        /// The password is kept as a plain string and converted to UTF-8 bytes only when the
        /// session is activated.
        /// </summary>
        public UserIdentity(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }
    /// <summary>
    /// 映射类对应OPC的名称
    /// </summary>
    public class OpcUaNodeAttribute : System.Attribute
    {
        /// <summary>
        /// OPC的节点名称
        /// </summary>
        string _NodeName;

        public string NodeName
        {
            get { return _NodeName; }
            set { _NodeName = value; }
        }
        /// <summary>
        /// Sets the node name WriteObject uses in place of the property or class name.
        /// </summary>
        public OpcUaNodeAttribute(string nodeName)
        {
            NodeName = nodeName;
        }
        /// <summary>
        /// Leaves NodeName null, so WriteObject falls back to the property name.
        /// </summary>
        public OpcUaNodeAttribute()
        {
        }

        private bool _ignoreNode;

        /// <summary>
        /// When true, WriteObject skips the property entirely.
        /// </summary>
        public bool IgnoreNode
        {
            get { return _ignoreNode; }
            set { _ignoreNode = value; }
        }
    }
}
