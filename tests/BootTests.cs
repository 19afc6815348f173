/*
 * Checks boot up to the licence check and the version hub. The first test swaps out the shared web
 * host, boots twice and restores the host. The second reaches the program through the shared
 * server in Server.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenvoLin.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootStopsAtTheLicenceCheckWithoutWebServer()
        {
            // The host started by Server is set aside so that Assert.Null below can only pass if
            // these boots built no host. It is restored in finally because every other test
            // reaches the server through it.
            var host = ProgramHelpers.WebHost;
            ProgramHelpers.WebHost = null;
            try
            {
                // These are the processor config and address list that boot reads before it
                // reaches the licence.
                Server.Write("/user/ProcessorConfig-1.json", "{\"Id\":\"main\"}");
                Server.Write("/user/IpAddresses.json",
                    "{\"IpAddresses\":[{\"Id\":\"main\",\"Type\":\"Main\",\"IpAddress\":\"127.0.0.1\",\"Webport\":5999}]}");
                // Without the licence file the first boot takes the key-not-found path.
                File.Delete("/user/license-1.txt");
                new ControlSystem().InitializeSystem();
                Server.Printed("Metrics Initialized.");
                Server.Printed("[Fatal] SystemConfigurator: License Key not found, this system requires a license key");

                // Any text reaches the validity check, and the SerialsManager shown returns false
                // from IsValid for every key, so this boot reports an invalid key.
                Server.Write("/user/license-1.txt", "AAAA-BBBB-CCCC-DDDD");
                new ControlSystem().InitializeSystem();
                Server.Printed("[Fatal] SystemConfigurator: License Key is not valid please contact your dealer");
                Assert.Null(ProgramHelpers.WebHost);
            }
            finally
            {
                ProgramHelpers.WebHost = host;
            }
        }

        [Fact]
        public async Task VersionHubAnswersTheProgramVersion()
        {
            // The expected envelope is status Success with a one-entry message array holding the
            // version of the assembly that contains SystemConfig. DeepEquals compares the two as
            // JSON trees, and the response text is shown on failure.
            await using var version = await Server.Connect("/version");
            var response = await version.InvokeAsync<JToken>("GetVersion");
            var expected = new JObject
            {
                ["status"] = "Success",
                ["message"] = new JArray(typeof(SystemConfig).Assembly.GetName().Version.ToString())
            };
            Assert.True(JToken.DeepEquals(expected, response), response.ToString());
        }
    }
}
