/*
 * Registers operator-level commands on the Crestron console and records each one so the -- command
 * can print them all. The static constructor creates the logger, the list and the -- command
 * before any member is used. AddConsoleCommand wraps each callback so the raw console text is
 * split into arguments first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using CrestronSink;
using Serilog.Core;

namespace RenvoLin.Helpers.ConsoleCommands
{
    public static class ConsoleCommandHelper
    {
        static readonly Logger Log;
        static ConsoleCommandHelper()
        {
            Log = GenerateLogger.NewLogger("ConsoleCommandHelper");
            Commands = new List<ConsoleCommandData>();
            try
            {
                // A failure here is only logged, so the type still initializes without the --
                // command.
                CrestronConsole.AddNewConsoleCommand(HelpAll, @"--", "Print all programmer commands", ConsoleAccessLevelEnum.AccessOperator);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Unable to Add Console Command --, is this a Simpl#Pro system?");
            }
        }

        private static List<ConsoleCommandData> Commands { get; }

        /// <summary>
        ///     Adds a console command and registers a call back to be called when invoked from CLI
        /// </summary>
        /// <param name="newCommand">Command information</param>
        /// <param name="callback">Call back action</param>
        public static bool AddConsoleCommand(ConsoleCommandData newCommand, Action<string[]> callback)
        {
            try
            {
                CrestronConsole.AddNewConsoleCommand(s =>
                {
                    // Tokens are split on spaces, but a double-quoted token keeps its spaces and a
                    // doubled quote becomes one quote, so a "b c" "x""y" gives a, b c and x"y.
                    string[] args =
                        Regex.Matches(s, @"\G(\""((\""\""|[^\""])+)\""|(\S+)) *")
                            .Cast<Match>()
                            .Select(m => Regex.Replace(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value, @"\""\""", "\""))
                            .ToArray();
                    callback(args);
                }, newCommand.Name, newCommand.Description, ConsoleAccessLevelEnum.AccessOperator, newCommand.HiddenCommand);

                // A command is only listed here after its registration succeeds.
                Commands.Add(newCommand);
                return true;
            }
            catch (Exception ex)
            {
                Log.Information(ex, $"Unable to Add Console Command {newCommand.Name}, is this a Simpl#Pro system?");
                // False tells the caller the command was not registered and will not appear in the
                // -- listing.
                return false;
            }
        }

        private static void HelpAll(string command)
        {
            // Any text typed after -- is ignored, and commands print in the order they were added.
            Commands.ForEach(PrintAllCommands);
        }

        private static void PrintAllCommands(ConsoleCommandData data)
        {
            CrestronConsole.PrintLine(@"{0}: {1} Example: {2}", data.Name, data.Description, data.ExampleUsage);
        }
    }
}
