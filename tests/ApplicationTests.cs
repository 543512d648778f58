using Galvolor.Scada.App.Base;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// The equipment and node rules of Application.
    /// </summary>
    public class ApplicationTests
    {
        private readonly Application app = Application.Instance();

        public ApplicationTests()
        {
            app.EquipList = new ObservableCollection<Equipment>();
            app.AddEquipment(new Equipment { Name = "A", EquipType = EquipType.ModbusTcp, IP = "127.0.0.1", Port = 502 });
            app.AddEquipment(new Equipment { Name = "B", EquipType = EquipType.ModbusTcp, IP = "127.0.0.1", Port = 503 });
            app.AddNode("A", new Node { Name = "N1" });
        }

        [Fact]
        public void AddingEquipmentOrNodeWithADuplicateNameIsRefused()
        {
            var ex = Assert.Throws<Exception>(() => app.AddEquipment(new Equipment { Name = "A" }));
            Assert.Equal("str00196Astr00101", ex.Message);
            Assert.Equal(2, app.EquipList.Count);

            ex = Assert.Throws<Exception>(() => app.AddNode("A", new Node { Name = "N1" }));
            Assert.Equal("str00197N1str00196", ex.Message);
            // The same node name on other equipment is allowed.
            Assert.True(app.AddNode("B", new Node { Name = "N1" }));
            Assert.False(app.AddNode("X", new Node { Name = "N2" }));
        }

        [Fact]
        public void UpdateEquipmentMatchesByIdAndDropsTheClient()
        {
            var existing = app.GetEquipment("A");
            existing.CommunicationClient = new ModbusCommunicationClient("127.0.0.1", 502, 1);
            var edited = new Equipment { Id = existing.Id, Name = "A2", EquipType = EquipType.ModbusUDP, IP = "10.0.0.9", Port = 1502, RefreshInterval = 250 };

            Assert.True(app.UpdateEquipment(edited));
            Assert.Same(existing, app.GetEquipment("A2"));
            Assert.Equal(EquipType.ModbusUDP, existing.EquipType);
            Assert.Equal(1502, existing.Port);
            Assert.Null(existing.CommunicationClient);
            Assert.Single(existing.Nodes);
            Assert.False(app.UpdateEquipment(new Equipment { Name = "A" }));
        }

        [Fact]
        public void UpdateNodeMatchesByIdAndMarksItNotCollected()
        {
            var node = app.GetNode("A", "N1");
            node.IsCollectSuccess = true;
            app.UpdateNode(new Node { Id = node.Id, Name = "N1b", DataType = DataType.Double, IsArrary = true, ArraryLength = 4, IsWritable = false });
            Assert.Same(node, app.GetNode("A", "N1b"));
            Assert.Equal(DataType.Double, node.DataType);
            Assert.Equal(4, node.ArraryLength);
            Assert.False(node.IsWritable);
            Assert.False(node.IsCollectSuccess);
        }

        [Fact]
        public void DeletingRemovesEquipmentAndNodes()
        {
            app.AddNode("B", new Node { Name = "N2" });
            Assert.True(app.DeleteNode("A", "N1"));
            Assert.False(app.DeleteNode("A", "N1"));
            Assert.True(app.DeleteNode("N2"));
            Assert.Empty(app.GetEquipment("B").Nodes);

            var b = app.GetEquipment("B");
            b.CommunicationClient = new ModbusCommunicationClient("127.0.0.1", 503, 1);
            Assert.True(app.DeleteEquipment("B"));
            Assert.Null(app.GetEquipment("B"));
            Assert.False(app.DeleteEquipment("B"));
            Assert.Equal(new[] { "A" }, app.GetEquipmentList().Select(e => e.Name));
        }
    }
}
