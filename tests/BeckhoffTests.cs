using Galvolor.Scada.App.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// Beckhoff ADS through BeckhoffCommunicationClient and the TwinCAT.Ads stand-in's in-process PLC.
    /// </summary>
    public class BeckhoffTests
    {
        private readonly string netId = "10.1.1." + TestSupport.FreePort() % 250 + ".1.1";

        private BeckhoffCommunicationClient Connect()
        {
            var client = new BeckhoffCommunicationClient(netId, 851);
            Assert.False(client.Connected);
            client.Connect();
            Assert.True(client.Connected);
            return client;
        }

        private static Node Symbol(string name, DataType type, int arrayLength = 0)
        {
            return new Node { Name = name, StringIdentifier = name, DataType = type, IsArrary = arrayLength > 0, ArraryLength = arrayLength };
        }

        [Fact]
        public void EveryDataTypeScalarAndArrayRoundTripsWithSByteReadAsInt16()
        {
            using (var client = Connect())
            {
                TestSupport.RoundTripSamples(client, (type, isArray, i) => Symbol("V" + i + (isArray ? "a" : ""), type),
                    value => value is sbyte s ? (short)s : value.GetType() == typeof(sbyte[]) ? (object)((sbyte[])value).Select(x => (short)x).ToArray() : value);
            }
        }

        [Fact]
        public void StringsTakeTheirLengthOr80AndUnwrittenSymbolsReadEmpty()
        {
            using (var client = Connect())
            {
                var text = Symbol("Text", DataType.String);
                client.Write(text, new string('x', 100));
                client.ReadValue(text);
                Assert.Equal(new string('x', 80), text.Value);
                var names = Symbol("Names", DataType.String, 2);
                names.StringLength = 3;
                client.Write(names, new[] { "abcd", "ef" });
                client.ReadValue(names);
                Assert.Equal(new[] { "abc", "ef" }, names.Value);

                var fresh = Symbol("Fresh", DataType.Float, 2);
                client.ReadValue(fresh);
                Assert.Equal(new float[2], fresh.Value);
            }
        }

        /// <summary>
        /// The variable handles open on the client's PLC (the stand-in's own table).
        /// </summary>
        private static int OpenHandles(BeckhoffCommunicationClient client)
        {
            object ads = typeof(BeckhoffCommunicationClient).GetField("_tcAds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            object plc = ads.GetType().GetField("plc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ads);
            return ((IDictionary)plc.GetType().GetField("handles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plc)).Count;
        }

        [Fact]
        public void AFailedReadReleasesItsHandle()
        {
            using (var client = Connect())
            {
                var word = Symbol("Word", DataType.String);
                client.Write(word, "abc");
                int open = OpenHandles(client);
                word.DataType = DataType.Int32;
                Assert.Throws<FormatException>(() => client.ReadValue(word));
                Assert.Equal(open, OpenHandles(client));
            }
        }

        [Fact]
        public async Task SubscribedSymbolsReachTheirNodesWhileTheSubscriptionLives()
        {
            using (var plc = Connect())
            using (var client = Connect())
            {
                var speed = Symbol("Speed", DataType.Float);
                speed.CollectDataType = CollectDataType.Subscribe;
                var polled = Symbol("Speed", DataType.Float);
                polled.Name = "Polled";
                var subscription = Task.Run(() => client.ReceiveNotifications(new List<Node> { speed, polled }));
                float written = 0;
                Assert.True(TestSupport.WaitUntil(() =>
                {
                    plc.Write(speed, ++written);
                    return Equals(speed.Value, written);
                }, 900));
                Assert.True(speed.IsCollectSuccess);
                Assert.Null(polled.Value);

                await subscription;
                plc.Write(speed, -1f);
                Assert.Equal(written, speed.Value);
            }
        }

        [Fact]
        public void BeckhoffEquipmentFollowsASymbolWrittenOnThePlc()
        {
            using (var plc = Connect())
            {
                var equipment = new Equipment { Name = "Bk", EquipType = EquipType.BeckhoffPLC, IP = netId, Port = 851, RefreshInterval = 50 };
                equipment.Nodes.Add(Symbol("Counter", DataType.Int32));
                var app = TestSupport.StartEngine(equipment);
                try
                {
                    Node counter = app.GetNode("Bk", "Counter");
                    plc.Write(counter, 7);
                    Assert.True(TestSupport.WaitUntil(() => Equals(counter.Value, 7) && counter.IsCollectSuccess));
                    plc.Write(counter, 8);
                    Assert.True(TestSupport.WaitUntil(() => Equals(counter.Value, 8)));
                }
                finally
                {
                    app.Dispose();
                }
            }
        }
    }
}
