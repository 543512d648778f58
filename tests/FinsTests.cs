/*
 * Runs a FINS/TCP server script on a free local port and tests FinsTcpCommunicationClient and an
 * engine-run equipment against it. The server is shared by every test in the class through the
 * xUnit class fixture. Tests address PLC words by area-and-number strings such as D100 or W10,
 * which Word builds into nodes. Two tests stop the server process and call Start again on the same
 * port. Start replaces the fixture's Process field each time, so Dispose stops the latest process.
 */
using Galvolor.Scada.App.Base;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// The FINS/TCP PLC stand-in, started for these tests.
    /// </summary>
    public sealed class FinsPlc : IDisposable
    {
        /// <summary>
        /// Picked once per fixture, so a restarted server listens on the same port and clients can
        /// reconnect to the same address.
        /// </summary>
        public readonly int Port = TestSupport.FreePort();
        public Process Process;

        public FinsPlc()
        {
            Start();
        }

        public void Start()
        {
            // Overwrites Process, so Dispose stops whichever server was started last.
            Process = TestSupport.StartPython("Fins/fins_server.py", "--port " + Port);
        }

        public void Dispose()
        {
            TestSupport.Stop(Process);
        }
    }

    public class FinsTests : IClassFixture<FinsPlc>
    {
        private readonly FinsPlc plc;

        public FinsTests(FinsPlc plc)
        {
            this.plc = plc;
        }

        private FinsTcpCommunicationClient Connect()
        {
            var client = new FinsTcpCommunicationClient("127.0.0.1", plc.Port);
            client.Connect();
            Assert.True(client.Connected);
            return client;
        }

        private static Node Word(string address, DataType type, int arrayLength = 0)
        {
            // A positive arrayLength makes the node an array of that many elements; the default 0
            // leaves it scalar.
            return new Node { StringIdentifier = address, DataType = type, IsArrary = arrayLength > 0, ArraryLength = arrayLength };
        }

        [Fact]
        public void EveryDataTypeScalarAndArrayRoundTrips()
        {
            using (var client = Connect())
            {
                // The address depends only on the sample index, so samples sit 20 words apart:
                // sample 2 goes to D140. The isArray argument does not move it.
                TestSupport.RoundTripSamples(client, (type, isArray, i) => Word("D" + (100 + 20 * i), type));
            }
        }

        [Fact]
        public void WordsAreLaidOutLikeModbusHoldingRegisters()
        {
            using (var client = Connect())
            {
                // Read back as two words, 0x12345678 lands with its low word 0x5678 at W10 and
                // 0x1234 at W11.
                client.Write(Word("W10", DataType.Int32), 0x12345678);
                var text = Word("H20", DataType.String);
                text.StringLength = 3;
                // StringLength 3 keeps only ABC. Two characters go in each word, first in the high
                // byte, and the odd last byte is padded with zero, giving 0x4142 and 0x4300.
                client.Write(text, "ABCD");
                var bits = new bool[17];
                bits[0] = bits[16] = true;
                // Seventeen flags fill bit 0 of the first word and, through flag 16, bit 0 of the
                // second, so both words read 0x0001.
                client.Write(Word("CIO30", DataType.Boolean, 17), bits);

                var words = Word("W10", DataType.UInt16, 2);
                client.ReadValue(words);
                Assert.Equal(new ushort[] { 0x5678, 0x1234 }, words.Value);
                words.StringIdentifier = "H20";
                client.ReadValue(words);
                Assert.Equal(new ushort[] { 0x4142, 0x4300 }, words.Value);
                client.ReadValue(text);
                Assert.Equal("ABC", text.Value);
                // The assertion expects C30 to reach the same words that CIO30 wrote.
                words.StringIdentifier = "C30";
                client.ReadValue(words);
                Assert.Equal(new ushort[] { 0x0001, 0x0001 }, words.Value);
            }
        }

        [Fact]
        public void FinsEquipmentFollowsADmWordAndComesBackAfterADrop()
        {
            var equipment = new Equipment { Name = "Omron", EquipType = EquipType.FinsTcp, IP = "127.0.0.1", Port = plc.Port, RefreshInterval = 50 };
            equipment.Nodes.Add(Word("D500", DataType.UInt16));
            equipment.Nodes[0].Name = "Level";
            var app = TestSupport.StartEngine(equipment);
            var writer = Connect();
            try
            {
                Node level = app.GetNode("Omron", "Level");
                writer.Write(level, (ushort)11);
                // The writer stores 11 directly. The engine, polling every 50 ms, must pick it up
                // and mark the node collected.
                Assert.True(TestSupport.WaitUntil(() => Equals(level.Value, (ushort)11) && level.IsCollectSuccess));

                // Killing the server must make the engine report the equipment disconnected and
                // the node failed.
                TestSupport.Stop(plc.Process);
                Assert.True(TestSupport.WaitUntil(() => !app.GetEquipment("Omron").Connected && !level.IsCollectSuccess));
                plc.Start();
                // The writer's old connection ended with the process, so it connects again before
                // writing.
                writer.Connect();
                writer.Write(level, (ushort)12);
                // Passing needs the engine to reconnect on its own and resume polling the same
                // node.
                Assert.True(TestSupport.WaitUntil(() => Equals(level.Value, (ushort)12) && app.GetEquipment("Omron").Connected));
            }
            finally
            {
                app.Dispose();
                writer.Dispose();
            }
        }

        [Fact]
        public void EndCodesUnknownAreasAndDroppedConnectionsRaise()
        {
            using (var client = Connect())
            {
                // D32767 as Int32 makes the server answer with an end code. The client raises that
                // code as message text but keeps its connection.
                var ex = Assert.Throws<Exception>(() => client.ReadValue(Word("D32767", DataType.Int32)));
                Assert.Equal("FINS结束码错误：0x1103", ex.Message);
                Assert.True(client.Connected);
                Assert.Equal("FINS地址无效：Z5", Assert.Throws<Exception>(() => client.ReadValue(Word("Z5", DataType.Int16))).Message);
                // This client offers no notifications.
                Assert.Throws<NotSupportedException>(() => client.ReceiveNotifications(null));

                TestSupport.Stop(plc.Process);
                // With the server gone, the next read fails with IOException and marks the client
                // disconnected.
                Assert.Throws<IOException>(() => client.ReadValue(Word("D1", DataType.Int16)));
                Assert.False(client.Connected);
                plc.Start();
                client.Connect();
                var node = Word("D1", DataType.Int16);
                client.ReadValue(node);
                // A freshly started server process holds 0 at D1.
                Assert.Equal((short)0, node.Value);
            }
        }
    }
}
