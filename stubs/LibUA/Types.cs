// Stand-in for the LibUA OPC UA library's types, which no package registry here serves: only the
// types and members that OpcUaClient uses, written from its calls. See Client.cs.
using System;

namespace LibUA.Core
{
    public enum StatusCode : uint
    {
        Good = 0,
        BadIdentityTokenInvalid = 0x80200000,
        BadNodeIdUnknown = 0x80340000,
        BadNotConnected = 0x808A0000,
        BadSessionNotActivated = 0x80270000,
        BadSubscriptionIdInvalid = 0x80280000,
    }

    public enum NodeAttribute : uint
    {
        Value = 13
    }

    public enum MessageSecurityMode
    {
        None = 1
    }

    public enum SecurityPolicy
    {
        None
    }

    public enum ApplicationType
    {
        Client = 1
    }

    public enum MonitoringMode
    {
        Reporting = 2
    }

    public enum TimestampsToReturn
    {
        Both = 2
    }

    /// <summary>
    /// 节点标识：数字（i=）或字符串（s=）
    /// </summary>
    public class NodeId
    {
        public NodeId(ushort namespaceIndex, uint numericIdentifier)
        {
            NamespaceIndex = namespaceIndex;
            NumericIdentifier = numericIdentifier;
        }

        public NodeId(ushort namespaceIndex, string stringIdentifier)
        {
            NamespaceIndex = namespaceIndex;
            StringIdentifier = stringIdentifier;
        }

        public ushort NamespaceIndex { get; }

        public uint NumericIdentifier { get; }

        public string StringIdentifier { get; }

        /// <summary>
        /// 解析 "ns=2;s=Line1.Speed"、"ns=0;i=2256" 或 "i=2256"，无法解析时返回 null
        /// </summary>
        public static NodeId TryParse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            ushort ns = 0;
            string rest = text;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                int semicolon = rest.IndexOf(';');
                if (semicolon < 0 || !ushort.TryParse(rest.Substring(3, semicolon - 3), out ns))
                {
                    return null;
                }
                rest = rest.Substring(semicolon + 1);
            }
            if (rest.StartsWith("s=", StringComparison.Ordinal) && rest.Length > 2)
            {
                return new NodeId(ns, rest.Substring(2));
            }
            if (rest.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(rest.Substring(2), out uint numeric))
            {
                return new NodeId(ns, numeric);
            }
            return null;
        }

        public override string ToString()
        {
            return "ns=" + NamespaceIndex + (StringIdentifier != null ? ";s=" + StringIdentifier : ";i=" + NumericIdentifier);
        }
    }

    public class QualifiedName
    {
        public QualifiedName(ushort namespaceIndex, string name)
        {
        }
    }

    public class LocalizedText
    {
        public LocalizedText(string text)
        {
        }
    }

    public class DataValue
    {
        /// <summary>
        /// sourceTimestamp is discarded, so no value here carries a timestamp.
        /// </summary>
        public DataValue(object value, StatusCode? statusCode = null, DateTime? sourceTimestamp = null)
        {
            Value = value;
            StatusCode = (uint?)statusCode;
        }

        public object Value { get; }

        public uint? StatusCode { get; }
    }

    public class ReadValueId
    {
        /// <summary>
        /// attributeId, indexRange and dataEncoding are discarded, so every read gives the node's
        /// one stored value whatever attribute is asked for.
        /// </summary>
        public ReadValueId(NodeId nodeId, NodeAttribute attributeId, string indexRange, QualifiedName dataEncoding)
        {
            NodeId = nodeId;
        }

        public NodeId NodeId { get; }
    }

    public class WriteValue
    {
        public WriteValue(NodeId nodeId, NodeAttribute attributeId, string indexRange, DataValue value)
        {
            NodeId = nodeId;
            Value = value;
        }

        public NodeId NodeId { get; }

        public DataValue Value { get; }
    }

    public class ApplicationDescription
    {
        public ApplicationDescription(string applicationUri, string productUri, LocalizedText applicationName, ApplicationType type,
            string gatewayServerUri, string discoveryProfileUri, string[] discoveryUrls)
        {
        }
    }

    public class UserTokenPolicy
    {
        public UserTokenPolicy(string policyId, UserTokenType tokenType)
        {
            PolicyId = policyId;
            TokenType = tokenType;
        }

        public string PolicyId { get; }

        public UserTokenType TokenType { get; }
    }

    public class EndpointDescription
    {
        public UserTokenPolicy[] UserIdentityTokens { get; set; }
    }

    public class UserIdentityAnonymousToken
    {
        public UserIdentityAnonymousToken(string policyId)
        {
        }
    }

    public class UserIdentityUsernameToken
    {
        /// <summary>
        /// Only the user name is kept; passwordHash and algorithm are discarded.
        /// </summary>
        public UserIdentityUsernameToken(string policyId, string username, byte[] passwordHash, string algorithm)
        {
            Username = username;
        }

        public string Username { get; }
    }

    public class MonitoringParameters
    {
        public MonitoringParameters(uint clientHandle, double samplingInterval, object filter, uint queueSize, bool discardOldest)
        {
            ClientHandle = clientHandle;
        }

        public uint ClientHandle { get; }
    }

    public class MonitoredItemCreateRequest
    {
        public MonitoredItemCreateRequest(ReadValueId itemToMonitor, MonitoringMode mode, MonitoringParameters requestedParameters)
        {
            ItemToMonitor = itemToMonitor;
            Mode = mode;
            RequestedParameters = requestedParameters;
        }

        public ReadValueId ItemToMonitor { get; }

        public MonitoringMode Mode { get; }

        public MonitoringParameters RequestedParameters { get; }
    }

    public class MonitoredItemCreateResult
    {
        /// <summary>
        /// Both the status and the item id are discarded, so a result exposes nothing about the
        /// item that was created.
        /// </summary>
        public MonitoredItemCreateResult(StatusCode statusCode, uint monitoredItemId)
        {
        }
    }
}
