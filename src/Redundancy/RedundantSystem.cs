/*
 * Reads the main device's address from /USER/IpAddresses.json, opens four SignalR hub connections
 * to it (version, config, ipaddresses, program), and copies the main device's state into local
 * files. The constructor waits for each connection attempt to finish, logging a failure instead of
 * throwing, then runs the fetches in a fixed order: addresses, config, version check, programs.
 * Each fetch blocks on its hub call and logs any exception, so a fetch that throws before writing
 * leaves its local file unchanged. Each hub restarts itself after its connection closes, following
 * a short random delay.
 */
namespace RenvoLin.Redundancy
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Crestron.SimplSharp;
    using CrestronSink;
    using Helpers;
    using Microsoft.AspNetCore.SignalR.Client;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RenvoLin.ConfigFile;
    using Serilog.Core;

    /// <summary>
    /// Used to gather the configs and sync to the redundant device.
    /// </summary>
    public class RedundantSystem
    {
        /// <summary>
        /// Each log entry from this class is tagged with the source name "RedundantSystem".
        /// </summary>
        private readonly Logger log = GenerateLogger.NewLogger("RedundantSystem");

        /// <summary>
        /// Initializes a new instance of the <see cref="RedundantSystem"/> class.
        /// </summary>
        public RedundantSystem()
        {
            var info = JsonConvert.DeserializeObject<IpAddressesJson>(FileFunctions.ReadFile("/USER/IpAddresses.json"));
            // First throws when no entry has type Main, so the constructor fails before any hub is
            // built if the address file lacks a main device.
            this.MainIp = info.IpAddresses.First(x => x.Type == IpAddressesType.Main);

            this.VersionHub = new HubConnectionBuilder()
                .WithUrl($"http://{this.MainIp.IpAddress}:{this.MainIp.Webport}/version").AddNewtonsoftJsonProtocol()
                .Build();

            this.VersionHub.Closed += async (error) =>
            {
                // Next(0, 5) returns 0 to 4, so the reconnect waits 0, 1000, 2000, 3000 or 4000 ms
                // before restarting; this handler does not catch an exception from StartAsync.
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await this.VersionHub.StartAsync();
            };

            this.ConfigHub = new HubConnectionBuilder()
                .WithUrl($"http://{this.MainIp.IpAddress}:{this.MainIp.Webport}/config").AddNewtonsoftJsonProtocol()
                .Build();

            this.ConfigHub.Closed += async (error) =>
            {
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await this.ConfigHub.StartAsync();
            };

            this.IpaddressesHub = new HubConnectionBuilder()
                .WithUrl($"http://{this.MainIp.IpAddress}:{this.MainIp.Webport}/ipaddresses").AddNewtonsoftJsonProtocol()
                .Build();

            this.IpaddressesHub.Closed += async (error) =>
            {
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await this.IpaddressesHub.StartAsync();
            };

            this.ProgramsHub = new HubConnectionBuilder()
                .WithUrl($"http://{this.MainIp.IpAddress}:{this.MainIp.Webport}/program").AddNewtonsoftJsonProtocol()
                .Build();

            this.ProgramsHub.Closed += async (error) =>
            {
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await this.ProgramsHub.StartAsync();
            };

            // The continuation only logs, so Wait returns even when the connection failed; the
            // constructor then carries on with this hub left disconnected.
            this.VersionHub.StartAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    this.log.Error(task.Exception, "VersionHub - Error Opening SignalR Connection");
                }
                else
                {
                    this.log.Information("VersionHub - SignalR Connected");
                }
            }).Wait();

            this.ConfigHub.StartAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    this.log.Error(task.Exception, "ConfigHub - Error Opening SignalR Connection");
                }
                else
                {
                    this.log.Information("ConfigHub - SignalR Connected");
                }
            }).Wait();

            this.IpaddressesHub.StartAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    this.log.Error(task.Exception, "IpaddressesHub - Error Opening SignalR Connection");
                }
                else
                {
                    this.log.Information("IpaddressesHub - SignalR Connected");
                }
            }).Wait();

            this.ProgramsHub.StartAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    this.log.Error(task.Exception, "ProgramsHub - Error Opening SignalR Connection");
                }
                else
                {
                    this.log.Information("ProgramsHub - SignalR Connected");
                }
            }).Wait();

            // These calls run only after all four start attempts have finished; a hub that failed
            // to connect makes its fetch throw, and that fetch logs the error.
            this.GetUpdatedIpAddresses();
            this.GetUpdatedConfig();
            this.CheckMainVersion();
            this.GetAllPrograms();
        }

        private IpAddressData MainIp { get; }

        private HubConnection VersionHub { get; set; }

        private HubConnection ConfigHub { get; set; }

        private HubConnection IpaddressesHub { get; set; }

        private HubConnection ProgramsHub { get; set; }

        private void CheckMainVersion()
        {
            try
            {
                // Result blocks until the main device answers; a failed call surfaces as an
                // exception that the catch below logs, and the first Message entry is read as the
                // version text.
                string version = this.VersionHub
                    .InvokeAsync<CwsResponse>("GetVersion")
                    .Result.Message[0].ToString();

                string thisVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                if (version != thisVersion)
                {
                    // A mismatch is logged as Fatal, but nothing stops; the redundant system keeps
                    // running.
                    this.log.Fatal($"MAIN VERSION PROGRAM DOES NOT EQUAL REDUNDANT PROGRAM Main {version}, Redundant {thisVersion}");
                }
                else
                {
                    this.log.Information($"Redundant System Active Version {thisVersion}");
                }
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get updated version info");
            }
        }

        private void GetUpdatedConfig()
        {
            try
            {
                // Message holds untyped objects, so the entry is round-tripped through JSON to
                // read its "data" property.
                var response = JToken.Parse(JsonConvert.SerializeObject(this.ConfigHub
                    .InvokeAsync<CwsResponse>("GetConfig")
                    .Result.Message[0]));

                // The file name carries this program's application number, so application 1 writes
                // /USER/config-1.json and the config of a different application slot is left
                // alone.
                FileFunctions.WriteFile($"/USER/config-{InitialParametersClass.ApplicationNumber}.json", response["data"].ToString());
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get updated config files");
            }
        }

        private void GetUpdatedIpAddresses()
        {
            try
            {
                var response = JToken.Parse(JsonConvert.SerializeObject(this.IpaddressesHub
                    .InvokeAsync<CwsResponse>("GetIpAddresses")
                    .Result.Message[0]));

                // The "data" document is written as the file content, replacing the local address
                // list for the next start.
                FileFunctions.WriteFile("/USER/IPAddresses.json", response["data"].ToString());
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get updated IPAddresses");
            }
        }

        private void GetAllPrograms()
        {
            try
            {
                // The response is discarded; the call only checks that the program hub answers,
                // and a failure is just logged.
                _ = this.ProgramsHub.InvokeAsync<CwsResponse>("GetAllPrograms").Result;
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get all programs");
            }
        }
    }
}
