/*
 * Boots the program on the control system in a fixed sequence. It starts metrics, checks the
 * license and stops if the check fails, then reads this processor's id and chooses the config file
 * path by platform. Next it finds this processor's entry in the IP addresses file and starts the
 * web host on that entry's web port. It then hands the config path to FileFunctions so the change
 * watcher starts, and starts redundancy when the entry is marked redundant. Any exception along
 * the way is logged as fatal and ends the boot, leaving the later steps undone.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronDataStore;
using Crestron.SimplSharp.CrestronIO;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prometheus;
using RenvoLin.ConfigFile;
using SeriousBit.Ellipter;
using Serilog.Core;
using CrestronControlSystem = Crestron.SimplSharpPro.CrestronControlSystem;
using RenvoLin.SignalR;

namespace RenvoLin
{
    public class SystemConfig
    {
        /// <summary>
        /// Logger used until the license check passes; the constructor then replaces it with one
        /// named after the class.
        /// </summary>
        private readonly Logger log = CrestronSink.GenerateLogger.NewLogger("SystemConfigurator");
        public SystemConfig(CrestronControlSystem cs)
        {
            try
            {

                SolroRixMetrics.InitializeMetrics();
                // Returning here leaves Cs, ApplicationSlot, ConfigFilePath and the web host
                // unset, so nothing else starts without a valid license.
                if (!ValidateLicense())
                {
                    log.Fatal("License Key Is NOT VALID, or NOT FOUND");
                    return;
                }

                Cs = cs;

                ApplicationSlot = InitialParametersClass.ApplicationNumber;

                log = CrestronSink.GenerateLogger.NewLogger(nameof(SystemConfig));
                // Registers a console command whose argument text is saved by SetSwitchPassword.
                CrestronConsole.AddNewConsoleCommand(SetSwitchPassword, "extremeswitchpassword",
                    "Sets the password to use for switch config", ConsoleAccessLevelEnum.AccessOperator);
                // Other files are looked up by this processor id, so a missing or malformed
                // ProcessorConfig file stops the boot here.
                ProcessorId = JToken.Parse(FileFunctions.ReadFile($"/user/ProcessorConfig-{ApplicationSlot}.json"))
                    .Value<string>("Id");

                // Appliance uses the absolute /user path, while Server prefixes the application
                // root directory. On any other platform ConfigFilePath stays null.
                switch (CrestronEnvironment.DevicePlatform)
                {
                    case eDevicePlatform.Appliance:

                        ConfigFilePath = $"/user/config-{ApplicationSlot}.json";
                        break;

                    case eDevicePlatform.Server:

                        ConfigFilePath =
                            Directory.GetApplicationRootDirectory() + $"/user/config-{ApplicationSlot}.json";
                        break;
                }


                // Takes the first IpAddresses entry whose Id equals the processor id; if none
                // matches, First throws and the boot ends.
                var ipAddress = JsonConvert.DeserializeObject<IpAddressesJson>(FileFunctions.ReadFile("/user/IpAddresses.json")).IpAddresses.First(x => x.Id == ProcessorId);

                log.Information($"Configuring Server http://{ipAddress.IpAddress}:{ipAddress.Webport}/");
                ProgramHelpers.WebHost = NetCoreServer.Server.CreateHostBuilder<Startup>(Directory.GetApplicationDirectory())
                    .UseUrls($"http://0.0.0.0:{ipAddress.Webport}").Build();

                // RunAsync is not awaited, so the constructor carries on; the continuation runs
                // only if the server task faults, and it logs that exception.
                ProgramHelpers.WebHost.RunAsync().ContinueWith(task => log.Fatal(task.Exception, "Web server stopped"),
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

                // Runs after the web host has started; setting this property starts the two-second
                // file watcher in FileFunctions.
                FileFunctions.ConfigFilePath = ConfigFilePath;

                if (ipAddress.Type == IpAddressesType.Redundant)
                    new Redundancy.RedundantSystem();
            }
            catch (Exception ex)
            {
                log.Fatal(ex, "Unable to boot System");
            }
        }

        public string ProcessorId { get; set; }

        private uint ApplicationSlot { get; }

        private string ConfigFilePath { get; }

        private CrestronControlSystem Cs { get; }

        /// <summary>
        /// Console handler that stores the full argument text under a local data store key, and
        /// logs an error if the store call throws.
        /// </summary>
        private void SetSwitchPassword(string command)
        {
            try
            {
                CrestronDataStoreStatic.SetLocalStringValue("extremeSSHPass", command);
                log.Information("Password Set");
            }
            catch (Exception e)
            {
                log.Error(e, "Unable to set switch password");
            }
        }

        /// <summary>
        /// Returns true only when three conditions hold: the license file exists, its key passes
        /// the SerialsManager check, and its embedded info splits on ':' into the expected parts.
        /// Those parts must be this LAN adapter's MAC address without colons (compared
        /// case-insensitively), the text MAIN, and this application number. Example: the info
        /// "AABBCCDDEEFF:MAIN:1" is valid on adapter aa:bb:cc:dd:ee:ff in application slot 1, while
        /// the same key in slot 2 is not.
        /// </summary>
        private bool ValidateLicense()
        {
            if (!File.Exists($"/user/license-{InitialParametersClass.ApplicationNumber}.txt"))
            {
                log.Fatal("License Key not found, this system requires a license key, please update and restart program");
                return false;
            }

            var rawLicense = FileFunctions.ReadFile($"/user/license-{InitialParametersClass.ApplicationNumber}.txt");


            var publicKey = "PUBLIC-KEY-PLACEHOLDER";

            var sm = new SerialsManager(KeyStrength.Default)
            {
                DeveloperName = "Example Developer",
                DeveloperSerial = "DEVELOPER-SERIAL-PLACEHOLDER",
                PublicKey = publicKey
            };

            sm.RegisterDeveloper(sm.DeveloperName, sm.DeveloperSerial);

            if (sm.IsValid(rawLicense))
            {

                var result = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_MAC_ADDRESS,
                    CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter));


                // Removes the colons so the adapter's MAC address has the same form as the first
                // part of the key info.
                result = result.Replace(":", string.Empty);


                var x = sm.GetInfo(rawLicense).Split(':');

                if (string.Equals(x[0], result, StringComparison.CurrentCultureIgnoreCase) && x[1] == "MAIN")
                {
                    if (x[2] == InitialParametersClass.ApplicationNumber.ToString())
                    {
                        log.Information("License Valid");
                        return true;
                    }
                }

                 // Reached when the key passes the check but is bound to another processor, role
                 // or application; execution then falls through to return false.
                 log.Fatal("License Key mismatch either key is not valid for this processor or this program");
            }
            else
            {
                log.Fatal("License Key is not valid please contact your dealer for a valid license key");
                return false;
            }


            return false;
        }
    }
}
