// Stand-ins for the maker's helper libraries (logging, event arguments, web hosting) and for the
// commercial licence library, which no registry serves: only the members the program uses.
using System;
using Crestron.SimplSharp;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CrestronSink
{
    /// <summary>Serilog loggers, Debug and up, that write each event to the processor console.</summary>
    public static class GenerateLogger
    {
        public static Logger NewLogger(string name)
        {
            return new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new ConsoleSink(name)).CreateLogger();
        }

        private class ConsoleSink : ILogEventSink
        {
            private readonly string name;

            public ConsoleSink(string name)
            {
                this.name = name;
            }

            public void Emit(LogEvent logEvent)
            {
                CrestronConsole.PrintLine($"[{logEvent.Level}] {name}: {logEvent.RenderMessage()}" +
                                          (logEvent.Exception == null ? string.Empty : " " + logEvent.Exception));
            }
        }
    }
}

namespace StandardHelpers
{
    public class GenericEventArgs : EventArgs
    {
        public GenericEventArgs(int firstValue, int secondValue, string text)
        {
        }
    }
}

namespace SeriousBit.Ellipter
{
    public enum KeyStrength
    {
        Default
    }

    /// <summary>Licence check stand-in: it accepts no key at all.</summary>
    public class SerialsManager
    {
        public SerialsManager(KeyStrength strength)
        {
        }

        public string DeveloperName { get; set; }

        public string DeveloperSerial { get; set; }

        public string PublicKey { get; set; }

        public void RegisterDeveloper(string name, string serial)
        {
        }

        public bool IsValid(string key) => false;

        public string GetInfo(string key) => string.Empty;
    }
}

namespace NetCoreServer
{
    public static class Server
    {
        /// <summary>ASP.NET Core's default web host builder with this content root and startup class.</summary>
        public static IWebHostBuilder CreateHostBuilder<TStartup>(string contentRoot) where TStartup : class
        {
            return WebHost.CreateDefaultBuilder().UseContentRoot(contentRoot).UseStartup<TStartup>();
        }
    }
}
