/*
 * SignalR hub that serves program definitions stored as JSON files under /user/Programs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.SimplSharp;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;
using RenvoLin.Helpers;
using Serilog.Core;
using System;

namespace RenvoLin.SignalR.Program
{
    public class Program : HubWithMetrics
    {
        private readonly Logger log = CrestronSink.GenerateLogger.NewLogger("API-ProgramHub");

        protected override string GetMetricLabel()
        {
            return "program";
        }

        /// <summary>
        ///     Returns the program's data based on processor id
        /// </summary>
        /// <returns></returns>
        public string GetProgram(string data)
        {
            // Looks up the processor id in the Programs array of the per-application ProgramConfig
            // file, takes that entry's ProgramId and returns the raw text of
            // Program-{ProgramId}.json. Example: data "P2" matching
            // {"ProcessorId":"P2","ProgramId":"7"} returns the text of Program-7.json. No match, a
            // missing Programs key or an unparsable config ends in the catch and returns "Error".
            try
            {
                var programId = JToken.Parse(FileFunctions.ReadFile(
                        $"/user/Programs/ProgramConfig-{InitialParametersClass.ApplicationNumber}.json"))["Programs"]
                    .First(x => x.Value<string>("ProcessorId") == data)
                    .Value<string>("ProgramId");

                return FileFunctions.ReadFile($"/user/Programs/Program-{programId}.json");
            }
            catch (Exception ex)
            {
                log.Error(ex, $"Error with getting program {data}");
                return "Error";
            }
        }

        /// <summary>
        ///     Returns all the programs in the programs directory
        /// </summary>
        /// <returns></returns>
        public CwsResponse GetAllPrograms()
        {
            // Each Program-*.json file becomes one parsed entry in the message, in the order the
            // directory listing returns them. Any parse failure throws to the caller because there
            // is no try here.
            var programs = Directory.GetFiles("/user/Programs", "Program-*.json");
            var messages = new List<object>();
            foreach (var program in programs)
            {
                messages.Add(new CrestronResponse<JToken>(JToken.Parse(FileFunctions.ReadFile(program))));
            }

            return new CwsResponse
            {
                Status = "Success",
                Message = messages
            };
        }
    }
}
