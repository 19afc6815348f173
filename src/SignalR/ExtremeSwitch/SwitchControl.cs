/*
 * Runs a SignalR hub, labelled "switch" for metrics, through which each client connection drives
 * its own extremeSSH session to a network switch. Connect builds that object in CreateNewInstance
 * and stores it, with per-connection VLAN tables, in a static dictionary keyed by connection id.
 * It then connects on a background thread using settings from /user/ExtremeSwitch.json. The switch
 * object calls back through delegates bound to that id; these fill the VLAN tables and push
 * updates to that one client via RunInHubContext. The other hub methods look up the caller's
 * entry, so they need a prior Connect; Disconnect or a dropped connection removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using extremeVLAN;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using RenvoLin.Helpers;
using Serilog.Core;
using CrestronSink;

namespace RenvoLin.SignalR.ExtremeSwitch
{
    public class SwitchControl : HubWithMetrics
    {
        protected override string GetMetricLabel() => "switch";

        /// <summary>
        /// Hub instances are created per invocation, so per-connection state lives in this static
        /// map. The first Connect creates it; before that, any method that indexes it throws.
        /// </summary>
        private static IDictionary<string, SwitchController> SwitchCommunication { get; set; }

        private Logger log = GenerateLogger.NewLogger("Switch");
        /// <summary>
        /// Method will connect to Switch and begins the interface to communicate with switch.
        /// </summary>
        /// <param name="switchid">Gets the Id of the switch to connect to.</param>
        public CwsResponse Connect(string switchid)
        {
            try
            {
                if (SwitchCommunication == null)
                {
                    SwitchCommunication = new ConcurrentDictionary<string, SwitchController>();
                }

                var id = this.Context.ConnectionId;
                // Reconnecting on the same connection first tears down the old session, which also
                // sends "SwitchDisconnected" to the caller. This lets CreateNewInstance add the id
                // without a duplicate-key exception.
                if (SwitchCommunication.ContainsKey(id)) Disconnect();

                CreateNewInstance(id);


                SwitchCommunication[id].CancelToken = new CancellationTokenSource();

                // The connect work runs on its own thread, so Success with the connection id is
                // returned before the switch is reached. Later failures, such as no entry whose Id
                // equals switchid (First throws), are reported by sending "SwitchDisconnected" to
                // this client.
                var t = new Thread(() =>
                {
                    try
                    {
                    log.Information(id+" Client Starting Switch Connection");

                    var json = FileFunctions.ReadFile("/user/ExtremeSwitch.json");

                    var data = JsonConvert.DeserializeObject<ConfigFile.ExtremeSwitch>(json);
                    log.Debug("Got Switch Info from File.");

                    var info = data.SwitchInfo.First(x => x.Id == switchid);
                    log.Debug("Found Switch Config Info. "+JsonConvert.SerializeObject(info));


                    log.Information("Connecting to Switch");
                    SwitchCommunication[id].SwitchCommunication.ReadFile(info.FilePath);
                    SwitchCommunication[id].SwitchCommunication.Connect();

                    }
                    catch (Exception e)
                    {
                        log.Error(e, "Error with switch Connect("+switchid+")");
                        // This runs after the hub call has returned, so the client is reached
                        // through RunInHubContext by its captured connection id rather than
                        // through this hub's Clients.
                        RunInHubContext<SwitchControl>(context => context.Clients.Client(id).SendAsync("SwitchDisconnected"));
                    }
                });
                t.Start();
                return new CwsResponse()
                {
                    Message = new List<object>() { new {Id=id} },
                    Status = "Success"
                };
            }
            catch (Exception e)
            {
                log.Error(e, "Error with switch Connect("+switchid+")");
                return new CwsResponse()
                {
                    Message = new List<object>() { new { Message = e.Message, StackTrace = e.StackTrace } },
                    Status = "Error",
                };
            }


        }

        /// <summary>
        /// Method will initialize Disconnect on the switch object.
        /// </summary>
        public void Disconnect()
        {
            // Needs an entry for the caller, otherwise the indexer throws. The token is cancelled
            // and the session closed before the VLAN tables are emptied and the entry removed.
            log.Information("Disconnecting from switch");
            var id = this.Context.ConnectionId;
            Clients.Caller.SendAsync("SwitchDisconnected");
            SwitchCommunication[id].CancelToken.Cancel();
            SwitchCommunication[id].SwitchCommunication.Disconnect();

            SwitchCommunication[id].VlanNames.Clear();
            SwitchCommunication[id].VlanColorHex.Clear();
            SwitchCommunication[id].VlanIds.Clear();


            SwitchCommunication.Remove(id);
        }

        public void SaveConfig()
        {
            var id = this.Context.ConnectionId;
            SwitchCommunication[id].SwitchCommunication.SaveConfig();
        }
        public void AssignPort(int port, int vlanid)
        {
            // Failures, including a missing session, are only logged; the client receives no
            // reply.
            try
            {
                var id = this.Context.ConnectionId;
                SwitchCommunication[id].SwitchCommunication.AssignPorts(port, vlanid);
                // Only vlanid -1 pushes a colour from here, setting the port to "#000000" on the
                // caller.
                if (vlanid == -1)
                {
                    Clients.Caller?.SendAsync("UpdatePortVlan", port, "#000000");
                }

            }
            catch (Exception e)
            {
                log.Error(e, string.Format("Unable to assign port {0}, {1}", port, vlanid));
            }
        }

        /// <summary>
        /// Looks up the id recorded by VlanColorsParse, using the number's decimal string as key (3
        /// becomes "3"); an unknown number or a missing session throws to the client.
        /// </summary>
        public CwsResponse GetVlanId(int vlannumber)
        {
            var id = this.Context.ConnectionId;
            return new CwsResponse()
            {
                Status = "Success",
                Message = new List<object>() { new { VlanId = SwitchCommunication[id].VlanIds[vlannumber.ToString()] } }
            };
        }

        /// <summary>
        /// Forwards the session's ToSimpl text (SValue) to the owning client as "UpdateMessage".
        /// </summary>
        private void SwitchControlOnToSimpl(object sender, GenericEventArgs e, string caller)
        {
            RunInHubContext<SwitchControl>(context =>
            {
                context.Clients.Client(caller).SendAsync("UpdateMessage", e.SValue);
            });

        }

        private void GetPortInfo(string caller, ushort portnum, ushort portenable, SimplSharpString vlanname)
        {
            // The flag is inverted before sending: portenable 1 sends false and 0 sends true,
            // since Convert.ToBoolean treats any nonzero value as true.
            log.Information(string.Format("Sending PortEnableDisable Port: {0} enableDisable raw {1} Bool {2}", portnum, portenable, Convert.ToBoolean(portenable)));
            RunInHubContext<SwitchControl>(context =>
            {
                context.Clients.Client(caller).SendAsync("PortEnableDisable", portnum, !Convert.ToBoolean(portenable));
            });

        }
        /// <summary>
        /// Takes the key of the first VLAN whose stored name contains vlanName, then that key's hex
        /// colour. It depends on VlanColorsParse having recorded the VLAN; if no name matches,
        /// First throws and nothing is sent.
        /// </summary>
        private void PortVlansParse(string caller, ushort portnum, SimplSharpString vlanName)
        {
            var vlan = SwitchCommunication[caller].VlanNames.First(x => x.Value.Contains(vlanName.ToString())).Key;
            var color = SwitchCommunication[caller].VlanColorHex[vlan];
            RunInHubContext<SwitchControl>(context =>
            {

                context.Clients.Client(caller).SendAsync("UpdatePortVlan", portnum, color);
            });
        }
        /// <summary>
        /// Records one VLAN under its number as a string key in all three tables, then announces it
        /// with "AddVlan". A repeated number makes an Add throw; the error is logged, the client is
        /// not told, and earlier entries stay.
        /// </summary>
        private void VlanColorsParse(string caller, ushort vlannum, ushort vlanidnum, SimplSharpString vlanname, SimplSharpString rgb)
        {
            try
            {
                SwitchCommunication[caller].VlanColorHex.Add(vlannum.ToString(), rgb.ToString());
                SwitchCommunication[caller].VlanIds.Add(vlannum.ToString(), vlanidnum);
                SwitchCommunication[caller].VlanNames.Add(vlannum.ToString(), vlanname.ToString());

                RunInHubContext<SwitchControl>(context =>
                {
                    context.Clients.Client(caller).SendAsync("AddVlan", vlannum, vlanidnum, vlanname.ToString(), rgb.ToString());
                });
            }
            catch (Exception e)
            {
                log.Error(e, string.Format("Unable to Parse VLan Colors VlanColorsParse(vlanum: {0}, vlanidnum: {1}, vlanname : {2}, rgb: {3}", vlannum,
                vlanidnum,
                vlanname,
                rgb));
            }
        }

        private void ConnectionState(string caller, ushort state, ushort status)
        {
            RunInHubContext<SwitchControl>(context =>
            {
                // Both raw values become booleans, nonzero meaning true.
                context.Clients.Client(caller).SendAsync("ConnectionStateChange", Convert.ToBoolean(state), Convert.ToBoolean(status));
            });
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            // Called when the connection ends for any reason. A remaining session is closed and
            // its entry removed; removing an absent id does nothing, and a map not yet created is
            // skipped.
            var id = Context.ConnectionId;
            log.Information(id + " Client Disconnected Checking for active connections");
            if (SwitchCommunication != null)
            {
                if (SwitchCommunication.ContainsKey(id))
                {
                    SwitchCommunication[id].SwitchCommunication.Disconnect();
                    log.Information(id + " Client Switch Disconnect Called.");
                }
                SwitchCommunication.Remove(id);
            }
            log.Information(id + " Client removed Session from Switch List.");

            await base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Resolves IHubContext&lt;T&gt; from the web host's services so code outside a hub call
        /// can reach clients. Does nothing if the host is unset or the service is missing, and
        /// discards any exception thrown while resolving or running the callback.
        /// </summary>
        public static void RunInHubContext<T>(Action<IHubContext<T>> callBack)
            where T : Hub
        {
            try
            {
                if (ProgramHelpers.WebHost == null)
                    return;

                var context = (IHubContext<T>)ProgramHelpers.WebHost.Services.GetService(typeof(IHubContext<T>));

                if (context != null)
                {
                    callBack(context);
                }
            }
            catch (Exception)
            {
            }
        }
        public void CreateNewInstance(string connectionId)
        {


            // Each delegate captures connectionId, so callbacks from this session update only this
            // connection's tables and reach only this client; debug output starts enabled.
            var control = new extremeSSH()
            {
                vlanColorsParse = (ushort vlannum, ushort vlanidnum, SimplSharpString vlanname, SimplSharpString rgb) => { VlanColorsParse(connectionId, vlannum, vlanidnum, vlanname, rgb); },
                portVlansParse = (ushort portnum, SimplSharpString vlanName) => { PortVlansParse(connectionId, portnum, vlanName); },
                getPortInfo = (ushort portnum, ushort portenable, SimplSharpString vlanname) => { GetPortInfo(connectionId, portnum, portenable, vlanname); },
                ConnectionState = (ushort state, ushort status) => { ConnectionState(connectionId, state, status); },
                debugEnable = 1,
            };

            var controller = new SwitchController()
            {

                SwitchCommunication = control,
                VlanColorHex = new Dictionary<string, string>(),
                VlanIds = new Dictionary<string, int>(),
                VlanNames = new Dictionary<string, string>()
            };

            control.ToSimpl += (object sender, GenericEventArgs args) =>
            {
                SwitchControlOnToSimpl(sender, args, connectionId);
            };
            // Add throws if the id is already present; Connect removes any old entry before
            // calling this.
            SwitchCommunication.Add(connectionId, controller);
        }

        /// <summary>
        /// Sets the caller's session debugEnable flag (1 on here, 0 in DisableDebug); needs a prior
        /// Connect.
        /// </summary>
        public void EnableDebug()
        {
            var id = Context.ConnectionId;
            SwitchCommunication[id].SwitchCommunication.debugEnable = 1;
        }

        public void DisableDebug()
        {
            var id = Context.ConnectionId;
            SwitchCommunication[id].SwitchCommunication.debugEnable = 0;
        }
    }

    /// <summary>
    /// Per-connection state: the SSH session, its cancel token and three VLAN tables keyed by VLAN
    /// number as a decimal string, holding hex colour, name and id.
    /// </summary>
    public class SwitchController
    {
        public Dictionary<string, string> VlanColorHex { get; set; }
        public Dictionary<string, string> VlanNames { get; set; }
        public Dictionary<string, int> VlanIds { get; set; }
        public extremeSSH SwitchCommunication { get; set; }
        public CancellationTokenSource CancelToken { get; set; }
        public Task ConnectTask { get; set; }
    }
}
