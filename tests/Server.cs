/*
 * Starts one web server for all tests on the first read of Url, and keeps everything written to
 * Console. It also offers helpers: Connect opens a SignalR connection, Record queues a hub event
 * as text, Until polls a condition, Printed waits for console text, and Write creates a file along
 * with its folders. The assembly attribute runs tests one at a time because they share the server,
 * the files under /user and the captured output.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenvoLin.SignalR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoLin.Tests
{
    /// <summary>
    /// Starts the web server once, as SystemConfig does once the licence passed, and keeps what
    /// the processor console prints.
    /// </summary>
    public static class Server
    {
        private static readonly StringWriter Output = new StringWriter();

        private static readonly TextWriter Writer = TextWriter.Synchronized(Output);

        /// <summary>
        /// Lazy runs Start once, on the first read of Url, and every later read gets the same
        /// address.
        /// </summary>
        private static readonly Lazy<string> Address = new Lazy<string>(Start);

        static Server()
        {
            // The static constructor runs before any member of Server is used, so output is
            // captured from the first test that calls into Server.
            Console.SetOut(Writer);
        }

        public static string Url => Address.Value;

        public static async Task<HubConnection> Connect(string hub)
        {
            // With the Newtonsoft protocol, hub results can be read as JToken, JObject or List
            // values.
            var connection = new HubConnectionBuilder().WithUrl(Url + hub).AddNewtonsoftJsonProtocol().Build();
            await connection.StartAsync();
            return connection;
        }

        /// <summary>Keeps each call of the event as its name and arguments, joined by spaces.</summary>
        public static void Record(this HubConnection connection, ConcurrentQueue<string> events, string name, int arguments)
        {
            // One object type is declared per argument, so the count must match the event.
            // ChannelRingUpdated with 2 arguments, for example, is queued as "ChannelRingUpdated
            // <arg1> <arg2>".
            connection.On(name, Enumerable.Repeat(typeof(object), arguments).ToArray(), (args, state) =>
            {
                events.Enqueue(string.Join(" ", args.Prepend(name)));
                return Task.CompletedTask;
            }, null);
        }

        public static void Until(Func<bool> condition, string what)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so that a
            // failure names what was awaited.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), what);
        }

        /// <summary>Waits for the console to print the line; the synchronized writer locks itself while writing.</summary>
        public static void Printed(string line) => Until(() =>
        {
            lock (Writer)
                return Output.ToString().Contains(line);
        }, line);

        public static void Write(string path, string text)
        {
            // For "/user/x.json" this creates "/user" if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Start()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped again so
            // that the web host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Metrics are set up before the host is built, and the metrics test reads them from
            // /metrics.
            SolroRixMetrics.InitializeMetrics();
            // In ASP.NET Core configuration a double underscore maps to a colon, so this sets
            // CorsOrigins:0. It has to be set before Build so the host's configuration picks it
            // up.
            Environment.SetEnvironmentVariable("CorsOrigins__0", "http://panel.local");
            ProgramHelpers.WebHost = NetCoreServer.Server.CreateHostBuilder<Startup>(Crestron.SimplSharp.CrestronIO.Directory.GetApplicationDirectory())
                .UseUrls($"http://127.0.0.1:{port}").Build();
            // RunAsync is not awaited. The host runs in the background, and the wait below blocks
            // for up to 30 seconds until it reports ApplicationStarted.
            ProgramHelpers.WebHost.RunAsync();

            var started = new ManualResetEventSlim();
            ProgramHelpers.WebHost.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(started.Set);
            started.Wait(TimeSpan.FromSeconds(30));
            return $"http://127.0.0.1:{port}";
        }
    }
}
