using Galvolor.Scada.App.Base;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// A node's DataJob, named by type in the configuration.
    /// </summary>
    public class RecordingJob : IDataJob
    {
        public static readonly ConcurrentQueue<Node> Handled = new ConcurrentQueue<Node>();

        public void Handle(Node node)
        {
            Handled.Enqueue(node);
        }
    }

    /// <summary>
    /// The collection engine, started the way the program starts it.
    /// </summary>
    public class EngineTests
    {
        [Fact]
        public void APolledValueReachesTheNodeItsEventItsJobAndTheLog()
        {
            string ini = TestSupport.TempFile("line.ini", "[Line1]\nTemp=1\n");
            var equipment = new Equipment { Name = "Ini", EquipType = EquipType.IniFile, IniFilePath = ini, Section = "Line1", RefreshInterval = 50 };
            equipment.Nodes.Add(new Node { Name = "Temp", StringIdentifier = "Temp", DataType = DataType.Int32, IsSaveLog = true, DataJob = typeof(RecordingJob).AssemblyQualifiedName });
            var events = new ConcurrentQueue<string>();
            PropertyChangedEventHandler handler = (sender, e) => events.Enqueue(((Node)sender).Name + "/" + e.PropertyName);
            var app = Application.Instance();
            app.NodeValueChanged += handler;
            try
            {
                TestSupport.StartEngine(equipment);
                Node node = app.GetNode("Ini", "Temp");
                Assert.True(TestSupport.WaitUntil(() => Equals(node.Value, 1) && node.IsCollectSuccess));
                Assert.True(app.GetEquipment("Ini").Connected);

                File.WriteAllText(ini, "[Line1]\nTemp=42\n");
                Assert.True(TestSupport.WaitUntil(() => Equals(node.Value, 42)));
                Assert.True(TestSupport.WaitUntil(() => events.Contains("Temp/Temp")));
                Assert.True(TestSupport.WaitUntil(() => RecordingJob.Handled.ToArray().Length > 0 && Equals(RecordingJob.Handled.ToArray()[RecordingJob.Handled.Count - 1].Value, 42)));
                Assert.True(LoggingTests.LogContains("waterLog", "|Temp:42"));
                Assert.Equal(42, app.ReadData("Temp"));
            }
            finally
            {
                app.NodeValueChanged -= handler;
                app.Dispose();
            }
        }

        [Fact]
        public void ADroppedDeviceIsMarkedAndReconnected()
        {
            int port = TestSupport.FreePort();
            var slave = TestSupport.StartPython("Modbus/modbus_slave.py", "tcp --port " + port);
            var equipment = new Equipment { Name = "Plc", EquipType = EquipType.ModbusTcp, IP = "127.0.0.1", Port = port, RefreshInterval = 50 };
            equipment.Nodes.Add(new Node { Name = "Level", NodeIdentifierType = NodeIdentifierType.Numeric, NumericIdentifier = 10, DataType = DataType.UInt16 });
            var app = TestSupport.StartEngine(equipment);
            var writer = new ModbusCommunicationClient("127.0.0.1", port, 1);
            try
            {
                Node node = app.GetNode("Plc", "Level");
                writer.Connect();
                writer.Write(node, (ushort)5);
                Assert.True(TestSupport.WaitUntil(() => Equals(node.Value, (ushort)5) && node.IsCollectSuccess));

                TestSupport.Stop(slave);
                Assert.True(TestSupport.WaitUntil(() => !app.GetEquipment("Plc").Connected && !node.IsCollectSuccess));

                slave = TestSupport.StartPython("Modbus/modbus_slave.py", "tcp --port " + port);
                writer.Connect();
                writer.Write(node, (ushort)9);
                Assert.True(TestSupport.WaitUntil(() => Equals(node.Value, (ushort)9) && node.IsCollectSuccess && app.GetEquipment("Plc").Connected, 15000));
            }
            finally
            {
                app.Dispose();
                writer.Dispose();
                TestSupport.Stop(slave);
            }
        }

        [Fact]
        public void TheReconnectLoopOutlivesEquipmentAddedDuringAPass()
        {
            // A FINS port that takes connections and never answers keeps each reconnect pass busy for a second.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var app = (Application)Activator.CreateInstance(typeof(Application), true);
            app.EquipList.Add(new Equipment { Name = "Silent", EquipType = EquipType.FinsTcp, IP = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port });
            string ini = TestSupport.TempFile("added.ini");
            try
            {
                app.Connect();
                var loop = (Task)typeof(Application).GetField("_task", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                for (int i = 0; i < 150 && !loop.IsCompleted; i++)
                {
                    app.AddEquipment(new Equipment { Name = "Added" + i, EquipType = EquipType.IniFile, IniFilePath = ini, Section = "S" });
                    Thread.Sleep(20);
                }
                Assert.False(loop.IsCompleted, loop.Exception?.ToString());
            }
            finally
            {
                app.Dispose();
                silent.Stop();
            }
        }

        [Fact]
        public void AnEquipmentEditedWhileRunningIsPolledAgain()
        {
            string ini = TestSupport.TempFile("edited.ini", "[S]\nFirst=1\nSecond=1\n");
            var equipment = new Equipment { Name = "Edited", EquipType = EquipType.IniFile, IniFilePath = ini, Section = "S", RefreshInterval = 50 };
            equipment.Nodes.Add(new Node { Name = "First", DataType = DataType.Int32 });
            equipment.Nodes.Add(new Node { Name = "Second", DataType = DataType.Int32 });
            var app = (Application)Activator.CreateInstance(typeof(Application), true);
            app.EquipList.Add(equipment);
            try
            {
                app.Connect();
                app.Collect();
                Node second = app.GetNode("Edited", "Second");
                Assert.True(TestSupport.WaitUntil(() => Equals(second.Value, 1)));
                // The equipment window saves an edited copy, which drops the client.
                Assert.True(app.UpdateEquipment(new Equipment { Id = equipment.Id, Name = "Edited", EquipType = EquipType.IniFile, IniFilePath = ini, Section = "S", RefreshInterval = 50 }));
                Thread.Sleep(200);
                File.WriteAllText(ini, "[S]\nFirst=1\nSecond=2\n");
                Assert.True(TestSupport.WaitUntil(() => Equals(second.Value, 2)));
            }
            finally
            {
                app.Dispose();
            }
        }

        [Fact]
        public void DisposeReleasesEquipmentThatNeverConnected()
        {
            var app = Application.Instance();
            app.LoadConfig(ConfigTests.WriteConfig(new Equipment { Name = "Idle", EquipType = EquipType.ModbusTcp, IP = "127.0.0.1", Port = 502 }));
            app.Dispose();
            Assert.Null(app.EquipList);
        }

        [Fact]
        public void WriteAndReadDataRefuseWhatTheyCannotReach()
        {
            var app = Application.Instance();
            app.EquipList = new ObservableCollection<Equipment>();
            app.AddEquipment(new Equipment { Name = "E", EquipType = EquipType.ModbusTcp });
            app.AddNode("E", new Node { Name = "R", IsWritable = false });
            app.AddNode("E", new Node { Name = "W" });

            Assert.Equal("str00210", Assert.Throws<Exception>(() => app.Write("E", "R", 1)).Message);
            Assert.Equal("str00210", Assert.Throws<Exception>(() => app.Write("R", 1)).Message);
            // The type check rests on hidden type names, so a writable node stops there.
            Assert.Throws<NullReferenceException>(() => app.Write("E", "W", 1));
            Assert.Equal("str00102Estr00136Xstr00204", Assert.Throws<Exception>(() => app.Write("E", "X", 1)).Message);
            Assert.False(app.Write("X", 1));
            Assert.Equal("str00213Xstr00204", Assert.Throws<Exception>(() => app.ReadData("X")).Message);
            Assert.Equal("str00213Estr00136Xstr00204", Assert.Throws<Exception>(() => app.ReadData("E", "X")).Message);
        }

        [Fact]
        public void FirstNotTriggerEventSilencesOnlyTheFirstValue()
        {
            foreach (bool silent in new[] { false, true })
            {
                var node = new Node { Name = "N", FirstNotTriggerEvent = silent };
                int raised = 0;
                node.PropertyChanged += (sender, e) => raised += e.PropertyName == "N" ? 1 : 0;
                node.Value = 1;
                Assert.Equal(silent ? 0 : 1, raised);
                node.Value = 1;
                Assert.Equal(silent ? 0 : 1, raised);
                node.Value = 2;
                Assert.Equal(silent ? 1 : 2, raised);
            }
        }

        [Fact]
        public void ALoggedValueCanBeClearedAndSetAgain()
        {
            var node = new Node { Name = "Cleared", IsSaveLog = true };
            node.Value = 1;
            node.Value = null;
            Assert.Null(node.Value);
            node.Value = 2;
            Assert.Equal(2, node.Value);
        }

        [Fact]
        public void ArrayNodesChangeOnlyWhenTheirContentsDo()
        {
            var node = new Node { Name = "A", IsArrary = true, ArraryLength = 2 };
            int raised = 0;
            Node copy = null;
            node.PropertyChanged += (sender, e) => raised += e.PropertyName == "A" ? 1 : 0;
            node.NodePropertyChanged += (sender, e) => copy = (Node)sender;
            node.Value = new[] { 1, 2 };
            node.Value = new[] { 1, 2 };
            Assert.Equal(1, raised);
            node.Value = new[] { 1, 3 };
            Assert.Equal(2, raised);
            Assert.True(TestSupport.WaitUntil(() => copy != null && ((int[])copy.Value)[1] == 3));
            Assert.NotSame(node, copy);
        }
    }
}
