using Galvolor.Scada.App.Base;
using System.IO;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void ScalarWrittenValueShowsInFileAndFileValueIsRead()
        {
            string path = TestSupport.TempFile("plc.ini", "[Other]\nSpeed=1\n[Line1]\nSpeed = 7\n");
            var client = new IniFileCommunicationClient(path, "Line1");
            var node = new Node { Name = "Speed", DataType = DataType.Int32 };
            client.ReadValue(node);
            Assert.Equal(7, node.Value);
            client.Write(node, 42);
            Assert.Contains("Speed=42", File.ReadAllText(path));
            Assert.Contains("[Other]\nSpeed=1", File.ReadAllText(path));
        }
    }
}
