/*
 * Base class for the SignalR hubs. Each connection raises the connected-clients gauge and each
 * disconnect lowers it, under the label the subclass returns, so two open clients on the panel hub
 * read 2.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace RenvoLin.SignalR
{
    public abstract class HubWithMetrics : Hub
    {
        protected abstract string GetMetricLabel();
        public override Task OnConnectedAsync()
        {
            SolroRixMetrics.SignalRConnectedClients.WithLabels(GetMetricLabel()).Inc();
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            SolroRixMetrics.SignalRConnectedClients.WithLabels(GetMetricLabel()).Dec();

            return base.OnDisconnectedAsync(exception);
        }
    }
}
