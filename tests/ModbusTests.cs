/*
 * Starts Modbus slave scripts over TCP, UDP and a serial line, shares them through an xUnit class
 * fixture, and tests ModbusCommunicationClient against them. A shell script joins two device paths
 * into the serial line: the RTU slave opens one end and the client opens the other. Nodes address
 * registers by NumericIdentifier, in the holding-register table unless ModbusRegisterType picks
 * coils, discrete inputs or input registers. The tests cover register order, bit packing,
 * read-only rules, splitting of long transfers and exception replies.
 */
using Galvolor.Scada.App.Base;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// The pymodbus slave over TCP, UDP and RTU (through the socat serial line), started for these tests.
    /// </summary>
    public sealed class ModbusSlaves : IDisposable
    {
        /// <summary>
        /// Each network transport gets its own free port.
        /// </summary>
        public readonly int TcpPort = TestSupport.FreePort();
        public readonly int UdpPort = TestSupport.FreePort();
        /// <summary>
        /// A temp path ending in ttyA; the client opens this end of the line.
        /// </summary>
        public readonly string SerialPort = TestSupport.TempFile("ttyA");
        private readonly Process tcp;
        private readonly Process udp;
        private readonly Process line;
        private readonly Process rtu;

        public ModbusSlaves()
        {
            tcp = TestSupport.StartPython("Modbus/modbus_slave.py", "tcp --port " + TcpPort);
            udp = TestSupport.StartPython("Modbus/modbus_slave.py", "udp --port " + UdpPort);
            // The slave's end differs only by ttyB in place of ttyA.
            string slaveEnd = SerialPort.Replace("ttyA", "ttyB");
            line = Process.Start(new ProcessStartInfo("/bin/sh", string.Join(" ", Path.Combine(TestSupport.Stubs, "Modbus", "serial_line.sh"), SerialPort, slaveEnd, SerialPort + ".so"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The RTU slave can open its end only after the script has created it, so this waits
            // for the path to exist.
            Assert.True(TestSupport.WaitUntil(() => File.Exists(slaveEnd)), "no serial line");
            rtu = TestSupport.StartPython("Modbus/modbus_slave.py", "rtu --device " + slaveEnd);
        }

        public void Dispose()
        {
            // The RTU slave is stopped before the line it runs on.
            foreach (var process in new[] { tcp, udp, rtu, line })
            {
                TestSupport.Stop(process);
            }
        }
    }

    public class ModbusTests : IClassFixture<ModbusSlaves>
    {
        private readonly ModbusSlaves slaves;

        public ModbusTests(ModbusSlaves slaves)
        {
            this.slaves = slaves;
        }

        private ModbusCommunicationClient Tcp(int highLowBit = 0)
        {
            // The last argument is false for TCP; the UDP client below passes true with the UDP
            // port. highLowBit sets the register order of multi-register values.
            var client = new ModbusCommunicationClient("127.0.0.1", slaves.TcpPort, 1, highLowBit, false);
            client.Connect();
            return client;
        }

        private static Node Holding(int address, DataType type, int arrayLength = 0)
        {
            return new Node { NumericIdentifier = address, DataType = type, IsArrary = arrayLength > 0, ArraryLength = arrayLength };
        }

        [Fact]
        public void EveryDataTypeScalarAndArrayRoundTripsThroughHoldingRegisters()
        {
            // Both register orders must round-trip every sample, at addresses 20 registers apart.
            foreach (int highLowBit in new[] { 0, 1 })
            {
                using (var client = Tcp(highLowBit))
                {
                    TestSupport.RoundTripSamples(client, (type, isArray, i) => Holding(1000 + 20 * i, type));
                }
            }
        }

        [Fact]
        public void RegisterOrderDecidesWhichRegisterHoldsTheLowWord()
        {
            var words = Holding(60, DataType.UInt16, 4);
            using (var client = Tcp(0))
            {
                client.Write(Holding(60, DataType.Int32), 0x12345678);
                client.ReadValue(words);
                // With order 0, 0x12345678 puts its low word 0x5678 in register 60 and 0x1234 in
                // register 61, while 62 and 63 stay 0.
                Assert.Equal(new ushort[] { 0x5678, 0x1234, 0, 0 }, words.Value);
            }
            using (var client = Tcp(1))
            {
                client.Write(Holding(60, DataType.Int64), 0x0102030405060708L);
                client.ReadValue(words);
                // With order 1 the high word comes first, from 0x0102 at register 60 to 0x0708 at
                // register 63.
                Assert.Equal(new ushort[] { 0x0102, 0x0304, 0x0506, 0x0708 }, words.Value);
                var text = Holding(70, DataType.String);
                text.StringLength = 2;
                client.Write(text, "AB");
                var word = Holding(70, DataType.UInt16);
                client.ReadValue(word);
                // A two-character string fills one register with the first character in the high
                // byte, so A (0x41) and B (0x42) give 0x4142.
                Assert.Equal((ushort)0x4142, word.Value);
            }
        }

        [Fact]
        public void CoilsBitsInRegistersAndReadOnlyTables()
        {
            using (var client = Tcp())
            {
                var coils = new Node { ModbusRegisterType = ModbusRegisterType.Coil, NumericIdentifier = 5, DataType = DataType.Boolean, IsArrary = true, ArraryLength = 10 };
                var flags = new[] { true, false, true, true, false, false, false, false, true, true };
                client.Write(coils, flags);
                client.ReadValue(coils);
                Assert.Equal(flags, coils.Value);
                // The slave's discrete inputs share its coils.
                var inputs = new Node { ModbusRegisterType = ModbusRegisterType.DiscreteInput, NumericIdentifier = 5, DataType = DataType.Boolean, IsArrary = true, ArraryLength = 10 };
                client.ReadValue(inputs);
                Assert.Equal(flags, inputs.Value);
                inputs.IsArrary = false;
                client.ReadValue(inputs);
                // A scalar read takes the first of the ten flags, which is true.
                Assert.Equal(true, inputs.Value);
                var coil = new Node { ModbusRegisterType = ModbusRegisterType.Coil, NumericIdentifier = 6, DataType = DataType.Boolean };
                // Coil 6 held false after the array write, so reading true here proves the
                // single-coil write.
                client.Write(coil, true);
                client.ReadValue(coil);
                Assert.Equal(true, coil.Value);

                // 20 flags take two registers, the first flag in bit 0.
                var bits = Enumerable.Range(0, 20).Select(i => i % 3 == 0).ToArray();
                client.Write(Holding(80, DataType.Boolean, 20), bits);
                var registers = Holding(80, DataType.UInt16, 2);
                client.ReadValue(registers);
                // Flags whose index divides by 3 are set. Flags 0, 3, 6, 9, 12 and 15 give 0x9249
                // in register 80, and flag 18 is bit 2 of register 81, giving 0x0004.
                Assert.Equal(new ushort[] { 0x9249, 0x0004 }, registers.Value);
                var inputBits = new Node { ModbusRegisterType = ModbusRegisterType.InputRegister, NumericIdentifier = 80, DataType = DataType.Boolean, IsArrary = true, ArraryLength = 20 };
                // The assertion expects input register 80 to hold what was written to holding
                // register 80, read back as the same 20 flags.
                client.ReadValue(inputBits);
                Assert.Equal(bits, inputBits.Value);

                var input = new Node { ModbusRegisterType = ModbusRegisterType.InputRegister, NumericIdentifier = 80, DataType = DataType.Float };
                // Input registers and discrete inputs reject writes, and coils accept only Boolean
                // values.
                Assert.Equal("离散输入寄存器和输入寄存器只支持读取操作", Assert.Throws<Exception>(() => client.Write(input, 1f)).Message);
                input.ModbusRegisterType = ModbusRegisterType.DiscreteInput;
                Assert.Throws<Exception>(() => client.Write(input, 1f));
                Assert.Equal("线圈寄存器只支持布尔值写入", Assert.Throws<Exception>(() => client.Write(new Node { ModbusRegisterType = ModbusRegisterType.Coil, DataType = DataType.Int16 }, (short)1)).Message);
            }
        }

        [Fact]
        public void LongReadsAndWritesAreSplitIntoBlocks()
        {
            using (var client = Tcp())
            {
                var values = Enumerable.Range(0, 300).Select(i => (ushort)(i * 7)).ToArray();
                // 300 registers are more than one Modbus request can carry (125 for a read, 123
                // for a write), so both transfers must be split into several requests.
                client.Write(Holding(2000, DataType.UInt16, 300), values);
                var read = Holding(2000, DataType.UInt16, 300);
                client.ReadValue(read);
                Assert.Equal(values, read.Value);

                // 50 strings of 6 characters take 150 registers, read in blocks of 120.
                var texts = Enumerable.Range(0, 50).Select(i => "s" + i).ToArray();
                // Six characters take three registers, so 50 strings span the 150 registers from
                // 3000 to 3149.
                var strings = new Node { NumericIdentifier = 3000, DataType = DataType.String, StringLength = 6, IsArrary = true, ArraryLength = 50 };
                // Only 40 values are given, so this write fills the 120 registers from 3000 to
                // 3119.
                client.Write(strings, texts.Take(40).ToArray());
                // The remaining ten start right after, at 3120. This node leaves ArraryLength
                // unset, and the full read below shows all ten were still written.
                client.Write(new Node { NumericIdentifier = 3120, DataType = DataType.String, StringLength = 6, IsArrary = true }, texts.Skip(40).ToArray());
                client.ReadValue(strings);
                // Strings shorter than six characters come back without padding.
                Assert.Equal(texts, strings.Value);
            }
        }

        [Fact]
        public void AnExceptionReplyIsRaised()
        {
            using (var client = Tcp())
            {
                // A Double spans the four registers 9998 to 10001. In the Modbus standard,
                // exception code 2 means an illegal data address.
                var ex = Assert.Throws<Exception>(() => client.ReadValue(Holding(9998, DataType.Double)));
                Assert.Contains("异常码 2", ex.Message);
                Assert.True(client.Connected);
            }
        }

        [Fact]
        public void UdpAndRtuReadAndWrite()
        {
            // The UDP and RTU slaves run as separate processes, so each client reads back only its
            // own writes.
            var udp = new ModbusCommunicationClient("127.0.0.1", slaves.UdpPort, 1, 0, true);
            var rtu = new ModbusCommunicationClient(slaves.SerialPort, 1, 9600, StopBits.One, Parity.None, 1);
            foreach (var client in new[] { udp, rtu })
            {
                client.Connect();
                Assert.True(client.Connected);
                var number = Holding(400, DataType.Double);
                // Two strings of three characters take two registers each, so the array spans 404
                // to 407, right after the Double's 400 to 403.
                var text = Holding(404, DataType.String, 2);
                text.StringLength = 3;
                client.Write(number, -0.125);
                client.Write(text, new[] { "rtu", "udp" });
                // Clearing the values makes the assertions depend on the reads rather than on what
                // was written.
                number.Value = null;
                text.Value = null;
                client.ReadValue(number);
                client.ReadValue(text);
                // -0.125 is exact in binary floating point, so an exact equality check holds.
                Assert.Equal(-0.125, number.Value);
                Assert.Equal(new[] { "rtu", "udp" }, text.Value);
                client.Dispose();
            }
        }
    }
}
