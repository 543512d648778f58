/*
 * Exercises the node Web API end to end over HTTP. xUnit builds HostedApi once for the test class.
 * It writes the settings file with a free loopback address, starts the engine singleton over an
 * INI device and an unreachable Modbus device, then takes the API view model from the locator;
 * Dispose stops the engine and deletes the settings file. Each test posts JSON to
 * api/Node/<action> and checks the reply's numeric code and Data. It also compares the view
 * model's per-action success and fail counters with values taken at the test's start, because the
 * fixture and its counters are shared by every test.
 */
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    /// <summary>
    /// The Web API opened the way the program opens it (ApiManageViewModel from the locator, at the
    /// address in the settings file), over two devices: an INI file and a Modbus slave that is absent.
    /// </summary>
    public sealed class HostedApi : IDisposable
    {
        public readonly HttpClient Http = new HttpClient();
        public readonly ApiManageViewModel Counters;
        /// <summary>
        /// The file holds Temp, a three-element Arr and a two-element Big; Flag and Flags have no
        /// key in it.
        /// </summary>
        public readonly string Ini = TestSupport.TempFile("api.ini", "[S]\nTemp=42\nArr=1,2,3\nBig=4000000000,1\n");

        public HostedApi()
        {
            string url = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
            // This must run before StartEngine and the locator, since the view model takes its
            // address from this file, as the assertion on ApiUrl below checks.
            File.WriteAllText("str00119", "[str00120]\nstr00121=" + url + "\n");
            var ini = new Equipment { Name = "Ini", EquipType = EquipType.IniFile, IniFilePath = Ini, Section = "S" };
            ini.Nodes.Add(new Node { Name = "Temp", StringIdentifier = "Temp", DataType = DataType.Int32 });
            ini.Nodes.Add(new Node { Name = "Arr", StringIdentifier = "Arr", DataType = DataType.Int16, IsArrary = true, ArraryLength = 3 });
            ini.Nodes.Add(new Node { Name = "Big", StringIdentifier = "Big", DataType = DataType.UInt32, IsArrary = true, ArraryLength = 2 });
            ini.Nodes.Add(new Node { Name = "Flag", StringIdentifier = "Flag", DataType = DataType.Boolean });
            ini.Nodes.Add(new Node { Name = "Flags", StringIdentifier = "Flags", DataType = DataType.Boolean, IsArrary = true, ArraryLength = 2 });
            // FreePort releases the port once it has found it, so nothing listens there and this
            // device cannot connect.
            var absent = new Equipment { Name = "Absent", EquipType = EquipType.ModbusTcp, IP = "127.0.0.1", Port = TestSupport.FreePort() };
            absent.Nodes.Add(new Node { Name = "R", NodeIdentifierType = NodeIdentifierType.Numeric, DataType = DataType.Int16 });
            TestSupport.StartEngine(ini, absent);
            Counters = new ViewModelLocator().ApiManageViewModel;
            Assert.Equal(url, Counters.ApiUrl);
            // The status text the view model shows once the API is open.
            Assert.Equal("运行中", Counters.ApiStatus);
            Http.BaseAddress = new Uri(url);
        }

        public JObject Post(string action, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Blocks on the tasks, and the body is parsed whatever the HTTP status, so error
            // answers are checked through their code field.
            var response = Http.PostAsync("api/Node/" + action, content).Result;
            string text = response.Content.ReadAsStringAsync().Result;
            return JObject.Parse(text);
        }

        public void Dispose()
        {
            Application.Instance().Dispose();
            File.Delete("str00119");
        }
    }

    public class WebApiTests : IClassFixture<HostedApi>
    {
        private readonly HostedApi api;

        public WebApiTests(HostedApi api)
        {
            this.api = api;
        }

        private void AssertCode(int code, string action, object body)
        {
            Assert.Equal(code, (int)api.Post(action, body)["code"]);
        }

        [Fact]
        public void IsConnectedAnswersTheDevicesState()
        {
            // Counters are read first and compared as deltas. Both well-formed queries count as
            // successes, whichever state they report, while the missing equipName (code 1) and the
            // unknown device (code 5) count as failures, giving +2 and +2.
            long success = api.Counters.Api1SuccessTime, fail = api.Counters.Api1FailTime;
            var answer = api.Post("IsConnected", new { equipName = "Ini" });
            Assert.Equal(0, (int)answer["code"]);
            Assert.True((bool)answer["Data"]);
            Assert.False((bool)api.Post("IsConnected", new { equipName = "Absent" })["Data"]);
            AssertCode(1, "IsConnected", new { nodeName = "Temp" });
            AssertCode(5, "IsConnected", new { equipName = "Nobody" });
            Assert.Equal(success + 2, api.Counters.Api1SuccessTime);
            Assert.Equal(fail + 2, api.Counters.Api1FailTime);
        }

        [Fact]
        public void ConnectRebuildsTheClientAndConnects()
        {
            long success = api.Counters.Api4SuccessTime, fail = api.Counters.Api4FailTime;
            var answer = api.Post("Connect", new { equipName = "Ini" });
            Assert.Equal(0, (int)answer["code"]);
            Assert.True((bool)answer["Data"]);
            // Connecting the unreachable device answers 500 and counts as a failure, as do codes 1
            // and 5, so the result is one success and three failures.
            AssertCode(500, "Connect", new { equipName = "Absent" });
            AssertCode(1, "Connect", new { });
            AssertCode(5, "Connect", new { equipName = "Nobody" });
            Assert.Equal(success + 1, api.Counters.Api4SuccessTime);
            Assert.Equal(fail + 3, api.Counters.Api4FailTime);
        }

        [Fact]
        public void ReadReturnsTheValueAndFormatsArrays()
        {
            long success = api.Counters.Api2SuccessTime, fail = api.Counters.Api2FailTime;
            // Temp is rewritten from 42 to 43, so an answer of 43 shows that the read reached the
            // file after the fixture started.
            File.WriteAllText(api.Ini, "[S]\nTemp=43\nArr=1,2,3\nBig=4000000000,1\n");
            var answer = api.Post("Read", new { equipName = "Ini", nodeName = "Temp" });
            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal("43", (string)answer["Data"]["value"]);
            Assert.Equal((int)DataType.Int32, (int)answer["Data"]["dataType"]);
            answer = api.Post("Read", new { equipName = "Ini", nodeName = "Arr" });
            // Elements are joined with the separator the code hides.
            Assert.Equal("1str000852str000853", (string)answer["Data"]["value"]);
            Assert.True((bool)answer["Data"]["isArrary"]);
            // A UInt32 element above the Int32 range comes back intact.
            Assert.Equal("4000000000str000851", (string)api.Post("Read", new { equipName = "Ini", nodeName = "Big" })["Data"]["value"]);
            AssertCode(1, "Read", new { equipName = "Ini" });
            AssertCode(5, "Read", new { equipName = "Nobody", nodeName = "Temp" });
            // Code 2 is for a device that is not connected and code 3 for an unknown node; three
            // reads succeed and four fail.
            AssertCode(2, "Read", new { equipName = "Absent", nodeName = "R" });
            AssertCode(3, "Read", new { equipName = "Ini", nodeName = "Nothing" });
            Assert.Equal(success + 3, api.Counters.Api2SuccessTime);
            Assert.Equal(fail + 4, api.Counters.Api2FailTime);
        }

        [Fact]
        public void WriteParsesTheValueAndStopsAtTheHiddenTypeCheck()
        {
            long success = api.Counters.Api3SuccessTime, fail = api.Counters.Api3FailTime;
            // "44" parses as Int32, yet the reply is 500 with this message, while "x" fails
            // earlier with the .NET format error.
            var answer = api.Post("Write", new { equipName = "Ini", nodeName = "Temp", value = "44" });
            Assert.Equal(500, (int)answer["code"]);
            Assert.StartsWith("str00118", (string)answer["message"]);
            Assert.Contains("Input string", (string)api.Post("Write", new { equipName = "Ini", nodeName = "Temp", value = "x" })["message"]);
            // Two values for a three-element node draw code 3.
            AssertCode(3, "Write", new { equipName = "Ini", nodeName = "Arr", value = "1,2" });
            // Flags are parsed and stop at the same check.
            AssertCode(500, "Write", new { equipName = "Ini", nodeName = "Flag", value = "true" });
            AssertCode(500, "Write", new { equipName = "Ini", nodeName = "Flags", value = "true,false" });
            AssertCode(1, "Write", new { equipName = "Ini", nodeName = "Temp" });
            AssertCode(5, "Write", new { equipName = "Nobody", nodeName = "Temp", value = "1" });
            AssertCode(2, "Write", new { equipName = "Absent", nodeName = "R", value = "1" });
            // All eight calls count as failures, and none of them changes the file, as the last
            // assertion checks.
            Assert.Equal(success, api.Counters.Api3SuccessTime);
            Assert.Equal(fail + 8, api.Counters.Api3FailTime);
            Assert.DoesNotContain("Temp=44", File.ReadAllText(api.Ini));
        }

        [Fact]
        public void ApiUrlHelperReadsAndWritesTheUrlAndItsIntegerKeys()
        {
            var helper = new ApiUrlHelper();
            Assert.Equal(api.Http.BaseAddress.ToString(), helper.ReadApiUrl());
            // A key not yet in the file reads as 0.
            Assert.Equal(0, helper.ReadIni("Count"));
            helper.WriteIni("Count", 12);
            helper.WriteApiUrl("http://127.0.0.1:1/");
            // A new helper sees what the first one wrote, so the writes reach the settings file
            // and do not stay in the instance.
            var again = new ApiUrlHelper();
            Assert.Equal(12, again.ReadIni("Count"));
            Assert.Equal("http://127.0.0.1:1/", again.ReadApiUrl());
            // Puts the fixture's address back into the settings file; the Count key stays at 12.
            helper.WriteApiUrl(api.Http.BaseAddress.ToString());

        }
    }
}
