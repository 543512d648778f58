/*
 * Drives OpcUaCommunicationClient and OpcUaClient against a server on a local port. Nodes are
 * addressed by NodeId strings in namespace 2, with either a string (s=) or a numeric (i=)
 * identifier. One client writes and a second reads or subscribes, so each value must pass through
 * the server. The last test hands the same nodes to an equipment run by the engine, which polls
 * Speed and gets Alarm by subscription.
 */
using Galvolor.Scada.App.Base;
using LibUA;
using System;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// OPC UA through OpcUaCommunicationClient and the LibUA stand-in's in-process server.
    /// </summary>
    public class OpcUaTests
    {
        /// <summary>
        /// xUnit creates a class instance per test, so each test picks its own free port.
        /// </summary>
        private readonly int port = TestSupport.FreePort();

        private OpcUaCommunicationClient Connect(bool isUserToken = false)
        {
            var client = new OpcUaCommunicationClient("127.0.0.1", port, isUserToken, "operator", "secret");
            Assert.False(client.Connected);
            client.Connect();
            Assert.True(client.Connected);
            return client;
        }

        [Fact]
        public void ScalarsAndArraysAreWrittenAndReadByNodeId()
        {
            using (var writer = Connect())
            using (var reader = Connect(true))
            {
                var speed = new Node { Name = "Speed", StringIdentifier = "ns=2;s=Line1.Speed" };
                // A numeric NodeId, whose three values come back as an int array.
                var counts = new Node { Name = "Counts", StringIdentifier = "ns=2;i=1001", IsArrary = true, ArraryLength = 3 };
                writer.Write(speed, 12.5);
                writer.Write(counts, new[] { 1, 2, 3 });
                reader.ReadValue(speed);
                reader.ReadValue(counts);
                Assert.Equal(12.5, speed.Value);
                Assert.Equal(new[] { 1, 2, 3 }, counts.Value);
            }
        }

        [Fact]
        public void SubscribedNodesReceiveEachWrittenValue()
        {
            using (var writer = Connect())
            using (var subscriber = Connect())
            {
                var alarm = new Node { Name = "Alarm", StringIdentifier = "ns=2;s=Line1.Alarm", CollectDataType = CollectDataType.Subscribe };
                var polled = new Node { Name = "Polled", StringIdentifier = "ns=2;s=Line1.Alarm" };
                // Both nodes name the same server node, but only alarm is marked Subscribe.
                subscriber.ReceiveNotifications(new System.Collections.Generic.List<Node> { alarm, polled });
                writer.Write(alarm, true);
                // No wait is used, so the value must already be set when Write returns.
                Assert.Equal(true, alarm.Value);
                writer.Write(alarm, false);
                Assert.Equal(false, alarm.Value);
                // polled gets no value even though it is in the list, because only Subscribe nodes
                // are updated.
                Assert.Null(polled.Value);
            }
        }

        [Fact]
        public void TheClientsRulesHold()
        {
            // A user token with an empty password is refused at construction, before any
            // connection is made.
            Assert.Equal("需要用户名和密码", Assert.Throws<Exception>(() => new OpcUaCommunicationClient("127.0.0.1", port, true, "operator", "")).Message);
            using (var client = Connect())
            {
                // A node without an identifier is rejected with ArgumentNullException, for a read
                // and for a write alike.
                Assert.Throws<ArgumentNullException>(() => client.ReadValue(new Node()));
                Assert.Throws<ArgumentNullException>(() => client.Write(new Node(), 1));
                var array = new Node { Name = "A", StringIdentifier = "ns=2;s=A", IsArrary = true, ArraryLength = 2 };
                // An array node needs an array value whose length equals ArraryLength, which is 2
                // here.
                Assert.Equal("写数组时,写入值需要为数组类型", Assert.Throws<Exception>(() => client.Write(array, 1)).Message);
                Assert.Equal("写入值的数组长度需要与节点设置的一致", Assert.Throws<Exception>(() => client.Write(array, new[] { 1, 2, 3 })).Message);
                // The server's status code appears in the message next to the node's name.
                Assert.Equal("写入节点:B失败.原因:BadNodeIdUnknown", Assert.Throws<Exception>(() => client.Write(new Node { Name = "B", StringIdentifier = "Line1" }, 1)).Message);
                Assert.Equal("连接无效：BadNodeIdUnknown", Assert.Throws<Exception>(() => client.ReadValue(new Node { StringIdentifier = "ns=2;s=Unknown" })).Message);
            }
            using (var ua = new OpcUaClient("127.0.0.1", port))
            {
                Assert.True(ua.ConnectServer());
                // A batch write is true only when every node takes its value.
                Assert.True(ua.Write(new[] { "ns=2;s=A" }, new object[] { 1 }));
                // One unknown id in the batch makes the whole result false.
                Assert.False(ua.Write(new[] { "ns=2;s=A", "Line1" }, new object[] { 1, 2 }));
            }
        }

        [Fact]
        public void OpcUaEquipmentReadsANodeAndGetsSubscriptionUpdates()
        {
            using (var device = Connect())
            {
                var speed = new Node { Name = "Speed", StringIdentifier = "ns=2;s=Line1.Speed", DataType = DataType.Double };
                var alarm = new Node { Name = "Alarm", StringIdentifier = "ns=2;s=Line1.Alarm", DataType = DataType.Boolean, CollectDataType = CollectDataType.Subscribe };
                device.Write(speed, 1.0);
                device.Write(alarm, false);
                // Polls every 50 ms and logs in with the same user name and password as the
                // reader.
                var equipment = new Equipment { Name = "Ua", EquipType = EquipType.OpcUa, IP = "127.0.0.1", Port = port, RefreshInterval = 50, IsUserToken = true, UserName = "operator", Password = "secret" };
                equipment.Nodes.Add(speed);
                equipment.Nodes.Add(alarm);
                var app = TestSupport.StartEngine(equipment);
                try
                {
                    Node read = app.GetNode("Ua", "Speed");
                    Node subscribed = app.GetNode("Ua", "Alarm");
                    // Speed arrives by polling, and the node must also be marked collected.
                    Assert.True(TestSupport.WaitUntil(() => Equals(read.Value, 1.0) && read.IsCollectSuccess));
                    device.Write(speed, 2.5);
                    device.Write(alarm, true);
                    // Both changes must show up: Speed on a later poll, and Alarm through its
                    // subscription.
                    Assert.True(TestSupport.WaitUntil(() => Equals(read.Value, 2.5) && Equals(subscribed.Value, true)));
                }
                finally
                {
                    // Stops the engine even when an assertion fails.
                    app.Dispose();
                }
            }
        }
    }
}
