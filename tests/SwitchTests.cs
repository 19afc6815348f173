/*
 * Tests the switch hub by writing a switch list and one switch's JSON config, connecting a SignalR
 * client to "/switch" and calling Connect with the switch id. Selected hub messages are recorded
 * as text lines into a shared queue. The tests then invoke hub methods and either wait for the
 * expected lines or read back the saved config file. ConnectToSwitch must run first in each test,
 * because it writes the files, registers the recorders and clears the queue.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenvoLin.Tests
{
    public class SwitchTests
    {
        /// <summary>
        /// Filled by the recording handlers on SignalR callbacks while the test thread reads it, so
        /// it needs a concurrent collection.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        /// <summary>Connects a setup tool to a switch with VLANs Office (10) and Guest (20) and two ports,
        /// and waits for this connection's own last port report.</summary>
        private async Task<HubConnection> ConnectToSwitch()
        {
            // Clearing before connecting stops Expect from matching lines left by an earlier
            // connection in the same test.
            events.Clear();
            Server.Write("/user/ExtremeSwitch.json",
                "{\"SwitchInfo\":[{\"Id\":\"core\",\"FilePath\":\"/user/switch-core.json\",\"Name\":\"Core\"}]}");
            // Number is the position reported by AddVlan and Id is the VLAN tag; port 1 starts on
            // Office (green) and port 2 on Guest (blue) and disabled.
            Server.Write("/user/switch-core.json", "{\"Vlans\":[" +
                "{\"Number\":1,\"Id\":10,\"Name\":\"Office\",\"Color\":\"#00ff00\"},{\"Number\":2,\"Id\":20,\"Name\":\"Guest\",\"Color\":\"#0000ff\"}]," +
                "\"Ports\":[{\"Number\":1,\"Vlan\":\"Office\",\"Enabled\":true},{\"Number\":2,\"Vlan\":\"Guest\",\"Enabled\":false}]}");
            var tool = await Server.Connect("/switch");
            // The count is the number of arguments each handler takes; recorded lines join the
            // name and arguments with spaces, e.g. AddVlan with four becomes "AddVlan 1 10 Office
            // #00ff00".
            foreach (var (name, arguments) in new[] { ("ConnectionStateChange", 2), ("AddVlan", 4), ("PortEnableDisable", 2),
                         ("UpdatePortVlan", 2), ("UpdateMessage", 1), ("SwitchDisconnected", 0) })
                tool.Record(events, name, arguments);

            var response = await tool.InvokeAsync<JToken>("Connect", "core");
            Assert.Equal("Success", (string)response["status"]);
            Assert.Equal(tool.ConnectionId, (string)response["message"][0]["id"]);
            // Port 2's report comes last in the config, so once it is seen, callers can check the
            // earlier state messages with Assert.Contains instead of waiting.
            Expect("UpdatePortVlan 2 #0000ff");
            return tool;
        }

        /// <summary>
        /// Matching is on the whole line, so argument text, booleans and color format must match
        /// exactly.
        /// </summary>
        private void Expect(string line) => Server.Until(() => events.Contains(line), line);

        [Fact]
        public async Task ConnectReportsTheSwitchAndAssignedPortsAreSaved()
        {
            await using var tool = await ConnectToSwitch();
            foreach (var line in new[] { "ConnectionStateChange True True", "AddVlan 1 10 Office #00ff00", "AddVlan 2 20 Guest #0000ff",
                         "PortEnableDisable 1 True", "PortEnableDisable 2 False", "UpdatePortVlan 1 #00ff00" })
                Assert.Contains(line, events);

            // Takes a port number and returns the VLAN tag (20 for Guest), not the VLAN Number.
            Assert.Equal(20, (int)(await tool.InvokeAsync<JToken>("GetVlanId", 2))["message"][0]["vlanId"]);
            await tool.InvokeAsync("AssignPort", 1, 20);
            Expect("UpdatePortVlan 1 #0000ff");
            // -1 unassigns the port: its color is reported as #000000 and its saved Vlan becomes
            // null.
            await tool.InvokeAsync("AssignPort", 2, -1);
            Expect("UpdatePortVlan 2 #000000");
            await tool.InvokeAsync("SaveConfig");

            // SaveConfig writes back to the switch's FilePath; ports[0] is port 1, now moved to
            // Guest.
            var ports = JObject.Parse(File.ReadAllText("/user/switch-core.json"))["Ports"];
            Assert.Equal("Guest", (string)ports[0]["Vlan"]);
            Assert.Null((string)ports[1]["Vlan"]);
        }

        [Fact]
        public async Task DebugMessagesFollowEnableAndDisable()
        {
            await using var tool = await ConnectToSwitch();
            // Debug messages are expected to be on right after Connect.
            Expect("UpdateMessage connect");

            await tool.InvokeAsync("DisableDebug");
            await tool.InvokeAsync("AssignPort", 1, 20);
            Expect("UpdatePortVlan 1 #0000ff");
            await tool.InvokeAsync("EnableDebug");
            await tool.InvokeAsync("AssignPort", 1, 10);
            Expect("UpdateMessage assign port 1 vlan 10");
            // Checked after the later message arrives, so the assignment made while debug was off
            // had time to report and must not have.
            Assert.DoesNotContain("UpdateMessage assign port 1 vlan 20", events);
        }

        [Fact]
        public async Task DisconnectEndsTheSwitchSessionAndClosingDropsIt()
        {
            await using (var tool = await ConnectToSwitch())
            {
                await tool.InvokeAsync("Disconnect");
                Expect("SwitchDisconnected");
                Expect("ConnectionStateChange False False");
            }

            // No Disconnect call here: disposing the client alone must make the server print this
            // line with the connection id.
            var closing = await ConnectToSwitch();
            var id = closing.ConnectionId;
            await closing.DisposeAsync();
            Server.Printed(id + " Client Switch Disconnect Called.");

            // A switch id that the config does not hold ends the session instead of the program.
            await using var unknown = await Server.Connect("/switch");
            // Only SwitchDisconnected is recorded for this client, and clearing drops lines from
            // the previous connection.
            unknown.Record(events, "SwitchDisconnected", 0);
            events.Clear();
            Assert.Equal("Success", (string)(await unknown.InvokeAsync<JToken>("Connect", "edge"))["status"]);
            Expect("SwitchDisconnected");
        }
    }
}
