using Galvolor.Scada.App.Base;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The engine is a singleton, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// Helpers shared by the tests: temporary files, waiting, free ports and device stand-ins.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        public static string TempFile(string name, string text = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "scada-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            if (text != null)
            {
                File.WriteAllText(path, text);
            }
            return path;
        }

        /// <summary>
        /// A scalar and an array value of every DataType (strings for a StringLength of 5).
        /// </summary>
        public static readonly object[][] Samples =
        {
            new object[] { DataType.Boolean, true, new[] { true, false, true } },
            new object[] { DataType.Int16, (short)-2, new short[] { -1, 300 } },
            new object[] { DataType.UInt16, (ushort)65000, new ushort[] { 1, 65535 } },
            new object[] { DataType.Byte, (byte)200, new byte[] { 1, 255 } },
            new object[] { DataType.SByte, (sbyte)-5, new sbyte[] { -1, 7 } },
            new object[] { DataType.Int32, -123456789, new[] { 1, -70000 } },
            new object[] { DataType.UInt32, 4000000000u, new uint[] { 1, 4294967295 } },
            new object[] { DataType.Float, 1.5f, new[] { -2.25f, 3e10f } },
            new object[] { DataType.Int64, -1234567890123L, new[] { 5L, long.MinValue } },
            new object[] { DataType.UInt64, 18000000000000000000UL, new ulong[] { 5, ulong.MaxValue } },
            new object[] { DataType.Double, -123.456, new[] { -1e300, 0.5 } },
            new object[] { DataType.String, "abcde", new[] { "ab", "cdefg" } },
        };

        /// <summary>
        /// Writes each sample through the client on its own node (made by makeNode for the DataType,
        /// the array flag and the sample's index) and reads it back through a fresh node, expecting
        /// the value itself or what readAs makes of it.
        /// </summary>
        public static void RoundTripSamples(ICommunicationClient client, Func<DataType, bool, int, Node> makeNode, Func<object, object> readAs = null)
        {
            for (int i = 0; i < Samples.Length; i++)
            {
                var type = (DataType)Samples[i][0];
                foreach (bool isArray in new[] { false, true })
                {
                    object value = Samples[i][isArray ? 2 : 1];
                    Node Make()
                    {
                        Node node = makeNode(type, isArray, i);
                        node.DataType = type;
                        node.IsArrary = isArray;
                        node.ArraryLength = isArray ? ((Array)value).Length : 0;
                        node.StringLength = 5;
                        return node;
                    }
                    client.Write<object>(Make(), value);
                    Node read = Make();
                    client.ReadValue(read);
                    object expected = readAs == null ? value : readAs(value);
                    Assert.True(Equals(expected, read.Value) || System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(expected, read.Value),
                        type + (isArray ? "[]" : "") + " read back " + Format(read.Value));
                }
            }
        }

        private static string Format(object value)
        {
            return value is Array array ? string.Join(",", array.Cast<object>()) : value + " (" + value?.GetType().Name + ")";
        }

        /// <summary>
        /// Starts the engine the way the program does: the configuration is loaded and the devices
        /// connected (NodeManageViewModel), then collection starts (App). Stop it with Dispose.
        /// </summary>
        public static Application StartEngine(params Equipment[] equipments)
        {
            var app = Application.Instance();
            app.LoadConfig(ConfigTests.WriteConfig(equipments));
            app.Connect();
            app.Collect();
            return app;
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a stand-in under /usr/bin/python3 and waits until it prints its first line.
        /// </summary>
        public static Process StartPython(string script, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u \"" + Path.Combine(Stubs, script) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (process.StandardOutput.ReadLine() == null)
            {
                Assert.Fail(script + " did not start: " + process.StandardError.ReadToEnd());
            }
            return process;
        }

        public static void Stop(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.WaitForExit(5000);
            }
            catch (Exception)
            {
            }
        }
    }
}
