using Galvolor.Scada.App.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// Loading the configuration file and the rules CheckConfig enforces.
    /// </summary>
    public class ConfigTests
    {
        public ConfigTests()
        {
            Application.Instance().EquipList = new ObservableCollection<Equipment>();
        }

        /// <summary>
        /// Writes equipment the way the program exports them and returns the file's path.
        /// </summary>
        public static string WriteConfig(params Equipment[] equipments)
        {
            string path = TestSupport.TempFile("config.xml");
            using (var stream = new FileStream(path, FileMode.Create))
            {
                new XmlSerializer(typeof(List<Equipment>)).Serialize(stream, equipments.ToList());
            }
            return path;
        }

        private static Equipment[] ValidConfig()
        {
            var tcp = new Equipment { Name = "Tcp", EquipType = EquipType.ModbusTcp, IP = "127.0.0.1", Port = 502, RefreshInterval = 0 };
            tcp.Nodes.Add(new Node { Name = "Speed", StringIdentifier = "s1", DataType = DataType.Float });
            tcp.Nodes.Add(new Node { Name = "Counts", NodeIdentifierType = NodeIdentifierType.Numeric, NumericIdentifier = 4, IsArrary = true, ArraryLength = 3 });
            var rtu = new Equipment { Name = "Rtu", EquipType = EquipType.ModbusRTU, SerialPort = "/dev/ttyS0", Parity = System.IO.Ports.Parity.None };
            var memory = new Equipment { Name = "Mem", EquipType = EquipType.SharedMemory, MemoryName = "plc", Capacity = 1024 };
            return new[] { tcp, rtu, memory };
        }

        [Fact]
        public void LoadConfigReadsEquipmentAndNodesAndDefaultsRefreshInterval()
        {
            var app = Application.Instance();
            app.LoadConfig(WriteConfig(ValidConfig()));
            Assert.Equal(new[] { "Tcp", "Rtu", "Mem" }, app.EquipList.Select(e => e.Name));
            Node counts = app.GetNode("Tcp", "Counts");
            Assert.True(counts.IsArrary);
            Assert.Equal(3, counts.ArraryLength);
            Assert.Equal(100, app.GetEquipment("Tcp").RefreshInterval);
            Assert.Equal(System.IO.Ports.Parity.None, app.GetEquipment("Rtu").Parity);
            Assert.Equal(1024, app.GetEquipment("Mem").Capacity);
        }

        public static IEnumerable<object[]> BrokenRules()
        {
            yield return Rule(c => c[1].Name = "Tcp", "str00198");
            yield return Rule(c => c[0].Name = "", "str00199");
            yield return Rule(c => c[0].IP = null, "str00101Tcpstr00200");
            yield return Rule(c => c[0].Port = 0, "str00101Tcpstr00201");
            yield return Rule(c => c[1].SerialPort = "", "str00101Rtustr00202");
            yield return Rule(c => c[0].Nodes[0].Name = "", "str00203");
            yield return Rule(c => c[0].Nodes[1].NumericIdentifier = -1, "str00204Countsstr00205");
            yield return Rule(c => c[0].Nodes[0].StringIdentifier = "", "str00204Speedstr00206");
            yield return Rule(c => c[0].Nodes[1].ArraryLength = 0, "str00204Countsstr00207");
            yield return Rule(c => c[0].Nodes[1].Name = "Speed", "str00101Tcpstr00208");
        }

        private static object[] Rule(Action<Equipment[]> breakIt, string message)
        {
            return new object[] { breakIt, message };
        }

        [Theory]
        [MemberData(nameof(BrokenRules))]
        public void LoadConfigRefusesABrokenRule(Action<Equipment[]> breakIt, string message)
        {
            var config = ValidConfig();
            breakIt(config);
            var ex = Assert.Throws<Exception>(() => Application.Instance().LoadConfig(WriteConfig(config)));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void AnEditedNodeKeepsItsDataJob()
        {
            var config = ValidConfig();
            config[0].Nodes[0].DataJob = typeof(RecordingJob).AssemblyQualifiedName;
            var app = Application.Instance();
            app.LoadConfig(WriteConfig(config));
            // The constructor builds the WPF snackbar service, which Mono cannot load; Parse and ToNode do not use it.
            var edit = (Galvolor.Scada.App.ViewModel.NodeViewModel)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Galvolor.Scada.App.ViewModel.NodeViewModel));
            edit.Parse(app.GetNode("Tcp", "Speed"));
            app.UpdateNode(edit.ToNode(edit));
            Assert.Equal(typeof(RecordingJob).AssemblyQualifiedName, app.GetNode("Tcp", "Speed").DataJob);
        }

        [Fact]
        public void SelectingANodeInTheTreeSelectsItsEquipment()
        {
            var app = Application.Instance();
            app.LoadConfig(WriteConfig(ValidConfig()));
            // Built as in AnEditedNodeKeepsItsDataJob: the selection does not use the snackbar service.
            var tree = (Galvolor.Scada.App.ViewModel.NodeManageViewModel)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Galvolor.Scada.App.ViewModel.NodeManageViewModel));
            typeof(Galvolor.Scada.App.ViewModel.NodeManageViewModel).GetField("application", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(tree, app);
            tree.SelectedNodeCommand.Execute(app.GetEquipment("Rtu"));
            tree.SelectedNodeCommand.Execute(app.GetNode("Tcp", "Speed"));
            Assert.Same(app.GetNode("Tcp", "Speed"), tree.CurrentNode);
            Assert.Same(app.GetEquipment("Tcp"), tree.CurrentEquipment);
        }

        [Fact]
        public void LoadConfigWithoutAFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() => Application.Instance().LoadConfig(Path.Combine(Path.GetTempPath(), "no-such-config.xml")));
        }
    }
}
