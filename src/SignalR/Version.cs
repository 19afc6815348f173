/*
 * SignalR hub that reports the running assembly's version.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using RenvoLin.Helpers;

namespace RenvoLin.SignalR
{
    public class Version : HubWithMetrics
    {
        protected override string GetMetricLabel()
        {
            return "version";
        }

        public CwsResponse GetVersion()
        {
            return new CwsResponse
            {
                Status = "Success",
                Message = new List<object>
                {
                    Assembly.GetExecutingAssembly().GetName().Version.ToString()
                }
            };
        }
    }
}
