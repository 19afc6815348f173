// Stand-in for the processor SDK's Crestron.SimplSharp, Crestron.SimplSharp.CrestronDataStore and
// Crestron.SimplSharpPro: only the members the program uses, working on this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Crestron.SimplSharp
{
    public enum ConsoleAccessLevelEnum
    {
        AccessOperator
    }

    /// <summary>The processor console: lines go to standard output, typed lines to the registered commands.</summary>
    public static class CrestronConsole
    {
        private static readonly Dictionary<string, Action<string>> Commands =
            new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        public static void PrintLine(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        public static void AddNewConsoleCommand(Action<string> callback, string name, string help,
            ConsoleAccessLevelEnum access, bool hidden = false)
        {
            lock (Commands)
            {
                // Help text and access level are ignored here, whereas the processor console shows
                // the help and limits commands by access level.
                Commands.Add(name, callback);
            }
        }

        /// <summary>Hands a typed line to the command named by its first word; the rest is its argument.</summary>
        public static void RunCommand(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2);
            Action<string> command;
            lock (Commands)
            {
                Commands.TryGetValue(words[0], out command);
            }

            if (command == null)
                PrintLine("Unknown command: " + words[0]);
            else
                command(words.Length > 1 ? words[1] : string.Empty);
        }
    }

    public class CTimer
    {
        private readonly Timer timer;

        public CTimer(Action<object> callback, object state, long dueTime, long repeatPeriod)
        {
            timer = new Timer(s => callback(s), state, dueTime, repeatPeriod);
        }

        public void Dispose() => timer.Dispose();
    }

    public static class InitialParametersClass
    {
        /// <summary>The program slot, set by the processor before the program starts.</summary>
        public static uint ApplicationNumber { get; set; } = 1;
    }

    public enum eDevicePlatform
    {
        Appliance,
        Server
    }

    public static class CrestronEnvironment
    {
        /// <summary>
        /// Fixed at Appliance here, whereas a processor reports Server when running on a server
        /// platform.
        /// </summary>
        public static eDevicePlatform DevicePlatform => eDevicePlatform.Appliance;
    }

    public enum EthernetAdapterType
    {
        EthernetLANAdapter
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_CURRENT_MAC_ADDRESS
        }

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type)
        {
            // Always 0 here, whatever the type, whereas the processor returns the id of its own
            // adapter for that type.
            return 0;
        }

        /// <summary>This machine's first non-loopback MAC address, as aa:bb:cc:dd:ee:ff.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(b => b.Length == 6) ?? new byte[6];
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }

    public class SimplSharpString
    {
        private readonly string value;

        private SimplSharpString(string value)
        {
            this.value = value;
        }

        public static implicit operator SimplSharpString(string value) => new SimplSharpString(value);

        public override string ToString() => value;
    }
}

namespace Crestron.SimplSharp.CrestronDataStore
{
    public static class CrestronDataStoreStatic
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static void SetLocalStringValue(string tag, string value)
        {
            lock (Values)
            {
                // Values stay in memory and are lost when the process ends, whereas the
                // processor's data store keeps them in its storage.
                Values[tag] = value;
            }
        }
    }
}

namespace Crestron.SimplSharpPro
{
    /// <summary>The base of the program's start: the processor calls InitializeSystem at boot.</summary>
    public abstract class CrestronControlSystem
    {
        public virtual void InitializeSystem()
        {
        }
    }
}
