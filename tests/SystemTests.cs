/*
 * Tests redundancy startup, console command registration and config-file change detection, all
 * through files under /user. Each test sets its files and FileFunctions.ConfigFilePath before
 * acting, then checks file contents, printed console lines or raised events.
 */
using System;
using System.IO;
using System.Threading;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using RenvoLin.Helpers;
using RenvoLin.Helpers.ConsoleCommands;
using RenvoLin.Redundancy;
using StandardHelpers;
using Xunit;

namespace RenvoLin.Tests
{
    public class SystemTests
    {
        [Fact]
        public void RedundantSystemCopiesTheMainsIpListAndConfig()
        {
            // The main entry uses the running test server's port; the backup entry's address and
            // port are only copied data.
            var addresses = new JObject
            {
                ["IpAddresses"] = new JArray(
                    new JObject { ["Id"] = "main", ["Type"] = "Main", ["IpAddress"] = "127.0.0.1", ["Webport"] = new Uri(Server.Url).Port },
                    new JObject { ["Id"] = "backup", ["Type"] = "Redundant", ["IpAddress"] = "127.0.0.2", ["Webport"] = 80 })
            };
            Server.Write("/user/IpAddresses.json", addresses.ToString());
            // Backdating lets the later year check prove that constructing RedundantSystem rewrote
            // the file.
            File.SetLastWriteTimeUtc("/user/IpAddresses.json", new DateTime(2000, 1, 1));
            Server.Write("/user/config-2.json", "{\"areas\":[{\"id\":\"lobby\"}]}");
            FileFunctions.ConfigFilePath = "/user/config-2.json";
            // Deleting config-1.json first means its content afterwards can only come from the
            // copy.
            File.Delete("/user/config-1.json");

            new RedundantSystem();

            // Both sides are reparsed so only the JSON content, not its formatting, is compared.
            Assert.Equal(JToken.Parse("{\"areas\":[{\"id\":\"lobby\"}]}").ToString(), JToken.Parse(File.ReadAllText("/user/config-1.json")).ToString());
            Assert.True(File.GetLastWriteTimeUtc("/user/IpAddresses.json").Year > 2000);
            Assert.Equal(addresses.ToString(), JToken.Parse(File.ReadAllText("/user/IpAddresses.json")).ToString());
            Server.Printed("Redundant System Active Version " + typeof(SystemConfig).Assembly.GetName().Version);
        }

        [Fact]
        public void ConsoleCommandsGetQuotedWordsAndAreListed()
        {
            string[] words = null;
            Assert.True(ConsoleCommandHelper.AddConsoleCommand(new ConsoleCommandData
            {
                Name = "setlabel", Description = "Sets a source label", ExampleUsage = "setlabel appletv \"Apple TV\""
            }, args => words = args));

            // The quoted word keeps its space and loses its quotes, and arguments arrive in
            // command-line order.
            CrestronConsole.RunCommand("setlabel \"Apple TV\" appletv");
            Assert.Equal(new[] { "Apple TV", "appletv" }, words);
            // "--" is expected to list each command as "name: description Example: usage".
            CrestronConsole.RunCommand("--");
            Server.Printed("setlabel: Sets a source label Example: setlabel appletv \"Apple TV\"");
        }

        [Fact]
        public void ConfigFileChangeIsRaisedOnlyWhenTheFileIsNewer()
        {
            var raised = new ManualResetEventSlim();
            var count = 0;
            EventHandler<GenericEventArgs> handler = (sender, e) => { Interlocked.Increment(ref count); raised.Set(); };
            EventHelpers.ConfigFileChanged += handler;
            try
            {
                Server.Write("/user/config-9.json", "{}");
                FileFunctions.ConfigFilePath = "/user/config-9.json";
                // No event is expected merely for pointing at an existing file.
                Assert.False(raised.Wait(2500));
                var before = FileFunctions.ConfigFileInfo;

                Server.Write("/user/config-9.json", "{\"areas\":[]}");
                Assert.True(raised.Wait(5000));
                // The extra wait checks that one write raises exactly one event, not one per later
                // check.
                Thread.Sleep(4500);
                Assert.Equal(1, count);
                Assert.True(FileFunctions.ConfigFileInfo > before);
            }
            finally
            {
                // The event is static, so unsubscribing here keeps the handler from counting
                // changes made in other tests.
                EventHelpers.ConfigFileChanged -= handler;
            }
        }
    }
}
