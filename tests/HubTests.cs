/*
 * Tests each hub of the web server and two plain HTTP endpoints against files under /user, all
 * through the single server in Server. Files are written before connecting so the hubs read the
 * test's own content. Where a hub broadcasts, a second connection records the event. Because
 * delivery is asynchronous, the event is awaited with Server.Until. Console output is checked with
 * Server.Printed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenvoLin.Tests
{
    public class HubTests
    {
        [Fact]
        public async Task ConfigHubReadsAndUpdatesTheConfig()
        {
            Server.Write("/user/config-1.json", "{\"areas\":[{\"id\":\"1\"}]}");
            // The path is set on FileFunctions directly so that the config hub reads the file
            // written above.
            FileFunctions.ConfigFilePath = "/user/config-1.json";
            await using var tool = await Server.Connect("/config");
            await using var panel = await Server.Connect("/config");
            var events = new ConcurrentQueue<string>();
            // NewConfig carries no arguments.
            panel.Record(events, "NewConfig", 0);

            var config = await tool.InvokeAsync<JToken>("GetConfig");
            // The first message entry holds the parsed config under data, and the second holds the
            // file's modifiedTime.
            Assert.Equal("1", (string)config["message"][0]["data"]["areas"][0]["id"]);
            Assert.NotNull(config["message"][1]["modifiedTime"]);

            // The config is passed as JSON text and lands in the file exactly as given. The
            // message reports writefile true.
            var update = await tool.InvokeAsync<JToken>("UpdateConfig", "{\"areas\":[]}");
            Assert.True((bool)update["message"][0]["writefile"]);
            Assert.Equal("{\"areas\":[]}", File.ReadAllText("/user/config-1.json"));
            Server.Until(() => events.Contains("NewConfig"), "NewConfig");

            var info = await tool.InvokeAsync<JToken>("GetConfigFileInfo");
            Assert.Equal("Success", (string)info["status"]);
            Assert.NotNull(info["message"][0]["modifiedTime"]);

            using var http = new HttpClient();
            // The SignalR negotiate POST is sent with each Origin header. Only the origin set as
            // CorsOrigins__0 in Server.Start gets an Access-Control-Allow-Origin header back.
            foreach (var (origin, allowed) in new[] { ("http://panel.local", true), ("http://elsewhere.local", false) })
            {
                var negotiate = new HttpRequestMessage(HttpMethod.Post, Server.Url + "/config/negotiate?negotiateVersion=1");
                negotiate.Headers.Add("Origin", origin);
                Assert.Equal(allowed, (await http.SendAsync(negotiate)).Headers.Contains("Access-Control-Allow-Origin"));
            }
        }

        [Fact]
        public async Task ConfigHubServesPatchingAndMiscFilesInsideTheirFolders()
        {
            // The default patch file is deleted so the empty-name call below can be seen to create
            // it.
            Server.Write("/user/Patching/room.csv", "in,out");
            File.Delete("/user/Patching/defaultPatch.csv");
            Server.Write("/user/MiscFiles/notes.txt", "old");
            await using var tool = await Server.Connect("/config");
            await using var panel = await Server.Connect("/config");
            var events = new ConcurrentQueue<string>();
            panel.Record(events, "FileChanged", 2);

            // An empty name answers empty content and leaves defaultPatch.csv in place, as the
            // next check shows.
            var csv = await tool.InvokeAsync<JToken>("GetCSV", "");
            Assert.Equal("", (string)csv["message"][0]);
            Assert.True(File.Exists("/user/Patching/defaultPatch.csv"));
            Assert.Equal("in,out", (string)(await tool.InvokeAsync<JToken>("GetCSV", "room.csv"))["message"][0]);
            // A name that climbs out of the Patching folder is refused.
            Assert.Equal("Error", (string)(await tool.InvokeAsync<JToken>("GetCSV", "../config-1.json"))["status"]);

            // GetFile and WriteFile work on names inside MiscFiles. FileChanged has two arguments,
            // the first being the file name.
            Assert.Equal("old", (string)(await tool.InvokeAsync<JToken>("GetFile", "notes.txt"))["message"][0]);
            var write = await tool.InvokeAsync<JToken>("WriteFile", "notes.txt", "new");
            Assert.Equal("Success", (string)write["status"]);
            Assert.Equal("new", File.ReadAllText("/user/MiscFiles/notes.txt"));
            Server.Until(() => events.Any(e => e.StartsWith("FileChanged notes.txt ")), "FileChanged");
            // Writing outside MiscFiles is refused.
            Assert.Equal("Error", (string)(await tool.InvokeAsync<JToken>("WriteFile", "../x.txt", "x"))["status"]);
        }

        [Fact]
        public async Task IpAddressesHubAnswersTheDocumentAndItsTime()
        {
            // The hub answers the document parsed under data in the first entry and, in the
            // second, a time that DateTime can parse.
            var document = "{\"IpAddresses\":[{\"Id\":\"main\",\"Type\":\"Main\",\"IpAddress\":\"127.0.0.1\",\"Webport\":80}]}";
            Server.Write("/user/IpAddresses.json", document);
            await using var tool = await Server.Connect("/ipaddresses");
            var response = await tool.InvokeAsync<JToken>("GetIpAddresses");
            Assert.True(JToken.DeepEquals(JToken.Parse(document), response["message"][0]["data"]));
            Assert.True(DateTime.TryParse((string)response["message"][1]["data"], out _));
        }

        [Fact]
        public async Task PanelHubSharesDataEventsLogsAndLabels()
        {
            Directory.CreateDirectory("/user");
            // The labels file is removed so that GetLabels starts as an empty object.
            File.Delete("/user/Labeler-1.json");
            await using var panel = await Server.Connect("/panel");
            await using var other = await Server.Connect("/panel");
            var events = new ConcurrentQueue<string>();
            other.Record(events, "LightsOn", 0);
            other.Record(events, "LabelsChanged", 1);

            // Data written through one connection is read back through the other, so the stored
            // text is shared across connections.
            await panel.InvokeAsync("WriteData", "{\"page\":2}");
            Assert.Equal("{\"page\":2}", await other.InvokeAsync<string>("GetData"));
            // Broadcast raises the named event, with no arguments, on the other connection.
            await panel.InvokeAsync("Broadcast", "LightsOn");
            Server.Until(() => events.Contains("LightsOn"), "LightsOn");

            // Each Log method prints to the console under the logger name API-PanelHub. The logger
            // writes Debug and above as "[Level] name: message", so all four levels appear.
            // Printed matches a substring, so the level prefix can be left out.
            foreach (var level in new[] { "Error", "Info", "Debug", "Fatal" })
            {
                await panel.InvokeAsync("Log" + level, "panel says " + level);
                Server.Printed("API-PanelHub: panel says " + level);
            }

            Assert.Empty(await panel.InvokeAsync<JObject>("GetLabels"));
            // The label is stored in Labeler-1.json by key, can be read from the other connection,
            // and is broadcast as LabelsChanged with one argument containing the label.
            var update = await panel.InvokeAsync<JToken>("UpdateLabels", "appletv", "Apple TV");
            Assert.Equal("Success", (string)update["status"]);
            Assert.Equal("Apple TV", (string)JObject.Parse(File.ReadAllText("/user/Labeler-1.json"))["appletv"]);
            Assert.Equal("Apple TV", (string)(await other.InvokeAsync<JObject>("GetLabels"))["appletv"]);
            Server.Until(() => events.Any(e => e.StartsWith("LabelsChanged") && e.Contains("Apple TV")), "LabelsChanged");
        }

        [Fact]
        public async Task ProgramHubFindsProgramsByProcessorAndListsThemAll()
        {
            // The Programs folder is rebuilt so that GetAllPrograms sees only the files written
            // here.
            if (Directory.Exists("/user/Programs"))
                Directory.Delete("/user/Programs", true);
            // ProgramConfig maps processor id proc1 to program 7. GetProgram then answers the raw
            // text of Program-7.json.
            Server.Write("/user/Programs/ProgramConfig-1.json", "{\"Programs\":[{\"ProcessorId\":\"proc1\",\"ProgramId\":\"7\"}]}");
            Server.Write("/user/Programs/Program-7.json", "{\"Name\":\"Seven\"}");
            Server.Write("/user/Programs/Program-8.json", "{\"Name\":\"Eight\"}");
            await using var tool = await Server.Connect("/program");

            Assert.Equal("{\"Name\":\"Seven\"}", await tool.InvokeAsync<string>("GetProgram", "proc1"));
            // An unknown processor answers the bare string Error, not an envelope.
            Assert.Equal("Error", await tool.InvokeAsync<string>("GetProgram", "unknown"));

            var all = await tool.InvokeAsync<JToken>("GetAllPrograms");
            Assert.Equal("Success", (string)all["status"]);
            // There is one message entry per program file, including program 8, which no processor
            // refers to. Names are sorted so the check does not depend on the order of entries.
            Assert.Equal(new[] { "Eight", "Seven" }, all["message"].Select(m => (string)m["data"]["Name"]).OrderBy(n => n));
        }

        [Fact]
        public async Task SourcesHubAnswersOneOrAllSources()
        {
            var document = "{\"Sources\":[{\"Id\":\"a\",\"Name\":\"Apple TV\"},{\"Id\":\"b\",\"Name\":\"Cable\"}]}";
            Server.Write("/user/Sources-1.json", document);
            await using var tool = await Server.Connect("/sources");

            // Sources are looked up by Id within the Sources array.
            Assert.Equal("Cable", (string)(await tool.InvokeAsync<JToken>("GetSourceConfig", "b"))["message"][0]["data"]["Name"]);
            var unknown = await tool.InvokeAsync<JToken>("GetSourceConfig", "z");
            Assert.Equal("Error", (string)unknown["status"]);
            // An unknown source answers Error with its text under message in the first entry.
            Assert.NotNull(unknown["message"][0]["message"]);
            // The Raw variants answer JSON text: one source compacted, an empty string when the
            // source is unknown, and for all sources exactly the file text.
            Assert.Equal("{\"Id\":\"a\",\"Name\":\"Apple TV\"}", await tool.InvokeAsync<string>("GetSourceConfigRaw", "a"));
            Assert.Equal("", await tool.InvokeAsync<string>("GetSourceConfigRaw", "z"));
            Assert.True(JToken.DeepEquals(JToken.Parse(document),
                (await tool.InvokeAsync<JToken>("GetAllSourceConfig"))["message"][0]["data"]));
            Assert.Equal(document, await tool.InvokeAsync<string>("GetAllSourceConfigRaw"));
        }

        [Fact]
        public async Task ErrorLogApiWritesTheLogsToAFile()
        {
            // The log folder is emptied so that Assert.Single finds only the file from this
            // request.
            if (Directory.Exists("/user/logs"))
                Directory.Delete("/user/logs", true);
            Directory.CreateDirectory("/user/logs");
            using var http = new HttpClient();
            // The body lists the logs to store. The expected console line counts them and names
            // the caller's address.
            var response = await http.PostAsync(Server.Url + "/api/ErrorLog/submitErrorLogs",
                new StringContent("{\"Logs\":[\"first failure\",\"second failure\"]}", Encoding.UTF8, "application/json"));

            Assert.Equal(200, (int)response.StatusCode);
            Server.Printed("[127.0.0.1] Received 2 error logs.");
            // The file name starts with ERROR_LOGS_ and the caller's address. Each log is written
            // on its own line after a Submitted by header.
            var file = Assert.Single(Directory.GetFiles("/user/logs", "ERROR_LOGS_127.0.0.1_*.txt"));
            var text = File.ReadAllText(file);
            Assert.Contains("Submitted by: 127.0.0.1", text);
            Assert.Contains("first failure\nsecond failure\n", text);
        }

        [Fact]
        public async Task MetricsCountConnectedClientsByHub()
        {
            // Open connections on two hubs make each hub's gauge at least 1.
            await using var ring = await Server.Connect("/channelring");
            await using var config = await Server.Connect("/config");
            using var http = new HttpClient();
            // The metrics are read as text lines of the form name{labels} value, so the value is
            // the last space-separated token.
            var lines = (await http.GetStringAsync(Server.Url + "/metrics")).Split('\n');

            foreach (var hub in new[] { "channel_ring", "config" })
            {
                // Hub names appear in snake case under hub_name. Each line also carries the
                // program and switch library versions as labels.
                var line = lines.Single(l => l.StartsWith("signalr_connected_clients{") && l.Contains($"hub_name=\"{hub}\""));
                Assert.Contains("version_renvolin=\"", line);
                Assert.Contains("version_extreme_vlan=\"", line);
                Assert.True(double.Parse(line.Split(' ').Last()) >= 1, line);
            }
        }
    }
}
