/*
 * Defines the Prometheus metrics for the program. The static constructor first sets labels on the
 * default registry that every metric carries, namely the versions of this assembly and of the
 * switch library. It then creates the connected-clients gauge, which HubWithMetrics updates per
 * hub name.
 */
using System.Collections.Generic;
using System.Reflection;
using Crestron.SimplSharp;
using extremeVLAN;
using Prometheus;

namespace RenvoLin
{
    public static class SolroRixMetrics
    {
        public static readonly Gauge SignalRConnectedClients;

        static SolroRixMetrics()
        {
            // Labels applied to ALL metrics from this application
            Metrics.DefaultRegistry.SetStaticLabels(new Dictionary<string, string>
            {
                {
                    "version_renvolin",
                    Assembly.GetExecutingAssembly().GetName().Version.ToString()
                },
                {
                    "version_extreme_vlan",
                    Assembly.GetAssembly(typeof(extremeSSH)).GetName().Version.ToString()
                }
            });

            SignalRConnectedClients = Metrics.CreateGauge("signalr_connected_clients",
                "Number of clients connected to signalr, by hub",
                new GaugeConfiguration
                {
                    LabelNames = new[] {"hub_name"}
                });
        }

        /// <summary>
        /// Only prints a line, but calling it forces the static constructor to run, so the labels
        /// and the gauge exist before any hub uses them.
        /// </summary>
        public static void InitializeMetrics()
        {
            CrestronConsole.PrintLine("Metrics Initialized.");
        }
    }
}
