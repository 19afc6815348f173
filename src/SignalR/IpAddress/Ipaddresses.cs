/*
 * SignalR hub that returns the IP addresses file as parsed JSON, together with the file's creation
 * time.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Crestron.SimplSharp;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoLin.Helpers;
using Serilog.Core;

namespace RenvoLin.SignalR.IpAddress
{
    public class Ipaddresses : HubWithMetrics
    {
        private static readonly Logger Log = CrestronSink.GenerateLogger.NewLogger("SignalR IpAddresses");

        protected override string GetMetricLabel()
        {
            return "ip_addresses";
        }

        /// <summary>
        /// The message holds two entries in fixed order: the parsed JSON first, then the creation
        /// time. An empty or unreadable file makes ReadFile return an empty string, JToken.Parse
        /// then throws, and that exception reaches the caller.
        /// </summary>
        public CwsResponse GetIpAddresses()
        {
            var result = FileFunctions.ReadFile("/USER/IpAddresses.json");
            
            
            var message = new List<object>
            {

                new CrestronResponse<JToken>(JToken.Parse(result)),
                new CrestronResponse<System.DateTime>(FileFunctions.GetFileInfo("/USER/IpAddresses.json"))
            };

            return new CwsResponse { Status = "Success", Message = message };

        }


        
    }
}
