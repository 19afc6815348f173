/*
 * SignalR hub mapped at /help; it counts toward the connected-clients metric under the label help.
 */
using System.IO;
using Microsoft.AspNetCore.SignalR;
using RenvoLin.SignalR;

namespace SyreNia.SignalR.Help
{
    public class Help : HubWithMetrics
    {
        protected override string GetMetricLabel()
        {
            return "help";
        }

        public void CreateTicket(FileStream file)
        {
        }
    }
}
