/*
 * Builds INI-file and shared-memory equipment through Equipment, which creates its own
 * communication client, and checks how those clients store values. INI nodes are found by key name
 * inside section Line1 of a temp file written as plain text lines. Shared-memory nodes are found
 * by NumericIdentifier inside a named memory block. A second client opened on the same block name
 * sees the first client's writes.
 */
using Galvolor.Scada.App.Base;
using System;
using System.IO;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// INI-file and shared-memory equipment, through the clients the program builds for them.
    /// </summary>
    public class IniFileTests
    {
        private static ICommunicationClient Build(Equipment equipment)
        {
            // InitCommunicationClient must run first. CommunicationClient is read only after it,
            // and Connect is called on the client it created.
            equipment.InitCommunicationClient();
            equipment.CommunicationClient.Connect();
            return equipment.CommunicationClient;
        }

        private static ICommunicationClient Ini(string path)
        {
            // Every key is looked up in section Line1; keys under other sections are not read.
            return Build(new Equipment { EquipType = EquipType.IniFile, IniFilePath = path, Section = "Line1" });
        }

        [Fact]
        public void EveryDataTypeRoundTripsThroughTheIniFile()
        {
            string path = TestSupport.TempFile("plc.ini");
            var client = Ini(path);
            // Key names come from the sample index, with an "a" suffix for arrays, so a scalar and
            // an array sample get separate keys such as K3 and K3a.
            TestSupport.RoundTripSamples(client, (type, isArray, i) => new Node { Name = "K" + i + (isArray ? "a" : "") });
            string text = File.ReadAllText(path);
            // The section header comes first, and lines end with a bare newline.
            Assert.StartsWith("[Line1]\n", text);
            // Array elements are written comma-joined on one line, and flags are written as True.
            Assert.Contains("\nK11a=ab,cdefg\n", text);
            Assert.Contains("\nK0=True\n", text);
        }

        [Fact]
        public void ValuesPutInTheFileAreReadByKey()
        {
            // Speed appears in two sections, and the Line1 entry has spaces around its key and
            // value.
            string path = TestSupport.TempFile("plc.ini", "[Other]\nSpeed=1\n[Line1]\n Speed = 7 \nNames=a,b,c\nShort=4,5\n");
            var client = Ini(path);
            var speed = new Node { Name = "Speed", DataType = DataType.Int32 };
            client.ReadValue(speed);
            // Spaces are trimmed, and the Other section's Speed=1 is not read.
            Assert.Equal(7, speed.Value);
            client.Write(speed, 42);
            // Only the Line1 entry is rewritten, in compact key=value form, and all other lines
            // stay as they were.
            Assert.Equal("[Other]\nSpeed=1\n[Line1]\nSpeed=42\nNames=a,b,c\nShort=4,5\n", File.ReadAllText(path));

            // String arrays take their length from the file; other arrays from the node.
            var names = new Node { Name = "Names", DataType = DataType.String, IsArrary = true, ArraryLength = 1 };
            client.ReadValue(names);
            Assert.Equal(new[] { "a", "b", "c" }, names.Value);
            var shorts = new Node { Name = "Short", DataType = DataType.Int16, IsArrary = true, ArraryLength = 3 };
            client.ReadValue(shorts);
            // The file holds two numbers for a three-element node, so the last slot reads as 0.
            Assert.Equal(new short[] { 4, 5, 0 }, shorts.Value);
            shorts.ArraryLength = 1;
            client.ReadValue(shorts);
            // Shortening the node to one element drops the extra value from the file.
            Assert.Equal(new short[] { 4 }, shorts.Value);

            // A missing key reads as an empty string, or as the default value of a number or flag.
            var missing = new Node { Name = "Missing", DataType = DataType.String };
            client.ReadValue(missing);
            Assert.Equal("", missing.Value);
            missing.DataType = DataType.Double;
            client.ReadValue(missing);
            Assert.Equal(0.0, missing.Value);
            var flags = new Node { Name = "Missing", DataType = DataType.Boolean, IsArrary = true, ArraryLength = 2 };
            client.ReadValue(flags);
            Assert.Equal(new bool[2], flags.Value);
        }

        [Fact]
        public void EveryDataTypeRoundTripsThroughSharedMemory()
        {
            // A fresh Guid in the name keeps each run's memory block apart from any other.
            var equipment = new Equipment { EquipType = EquipType.SharedMemory, MemoryName = "scada-" + Guid.NewGuid().ToString("N"), Capacity = 4096 };
            var client = Build(equipment);
            Assert.True(client.Connected);
            // Offsets step by 200 per sample, and an array sits 100 past its scalar, so the two
            // use different offsets.
            TestSupport.RoundTripSamples(client, (type, isArray, i) => new Node { NumericIdentifier = 200 * i + (isArray ? 100 : 0) });

            // A second client of the same name shares the memory within the process.
            var other = Build(new Equipment { EquipType = EquipType.SharedMemory, MemoryName = equipment.MemoryName, Capacity = 4096 });
            var node = new Node { NumericIdentifier = 4000, DataType = DataType.UInt32 };
            // A write through one client is read through the other with no flush between, which
            // shows they share one block.
            client.Write(node, 77u);
            other.ReadValue(node);
            Assert.Equal(77u, node.Value);
            // Each string of an array fills its own slot of StringLength bytes, whatever its characters take.
            var texts = new Node { NumericIdentifier = 3000, DataType = DataType.String, StringLength = 6, IsArrary = true, ArraryLength = 2 };
            client.Write(texts, new[] { "中文", "ab" });
            other.ReadValue(texts);
            Assert.Equal(new[] { "中文", "ab" }, (string[])texts.Value, StringComparer.Ordinal);
            // Shared memory offers no notifications either.
            Assert.Throws<NotSupportedException>(() => client.ReceiveNotifications(null));
            other.Dispose();
            client.Dispose();
        }
    }
}
