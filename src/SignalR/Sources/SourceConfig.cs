/*
 * SignalR hub that reads the per-application Sources JSON file on every call. It returns either
 * one source, picked by matching its Id in the Sources array, or the whole document. Each lookup
 * comes in two forms: a CwsResponse that wraps the parsed JSON or, on failure, carries the error
 * message and stack trace; and a raw string form that returns JSON text, an empty string or
 * "Error".
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoLin.Helpers;
using Serilog.Core;

namespace RenvoLin.SignalR.Sources
{
    public class SourceConfig : HubWithMetrics
    {
        private readonly Logger log = CrestronSink.GenerateLogger.NewLogger("API-SourceConfig");

        protected override string GetMetricLabel()
        {
            return "source_config";
        }

        /// <summary>
        ///     Returns a single Source Value by ID
        /// </summary>
        /// <param name="sourceid"></param>
        /// <returns></returns>
        public CwsResponse GetSourceConfig(string sourceid)
        {
            // First throws when no entry has the requested Id, when Sources is missing, or when
            // the file text fails to parse, so each of these cases becomes an Error response.
            // Example: sourceid "4" returns the object whose Id is "4" as the single message
            // entry.
            try
            {
                var jToken =
                    JToken.Parse(FileFunctions.ReadFile(
                            $"/USER/Sources-{InitialParametersClass.ApplicationNumber}.json"))["Sources"]
                        .First(x => x.Value<string>("Id") == sourceid);

                return new CwsResponse
                {
                    Status = "Success",
                    Message = new List<object> {new CrestronResponse<JToken>(jToken)}
                };
            }
            catch (Exception ex)
            {
                var message = new List<object>
                    {new ErrorMessage<string>(ex.Message), new StackTraceMessage<string>(ex.StackTrace)};
                log.Error(ex, $"Error with Getting Single Source Config {sourceid}");
                return new CwsResponse {Status = "Error", Message = message};
            }
        }

        /// <summary>
        ///     Returns a single source value as a raw string.
        /// </summary>
        /// <param name="sourceid"></param>
        /// <returns></returns>
        public string GetSourceConfigRaw(string sourceid)
        {
            try
            {
                // Performs the same lookup as GetSourceConfig, then serializes the matched object
                // back to JSON text; any failure returns an empty string.
                var jToken =
                    JToken.Parse(FileFunctions.ReadFile(
                            $"/USER/Sources-{InitialParametersClass.ApplicationNumber}.json"))["Sources"]
                        .First(x => x.Value<string>("Id") == sourceid);
                return JsonConvert.SerializeObject(jToken);
            }
            catch (Exception ex)
            {
                log.Error(ex, $"Error with Getting Single Source Config {sourceid}");
                return string.Empty;
            }
        }

        /// <summary>
        ///     Returns all the sources in the config file
        /// </summary>
        /// <returns></returns>
        public CwsResponse GetAllSourceConfig()
        {
            // Returns the whole file, not only the Sources array, as one parsed entry.
            try
            {
                var sources =
                    JToken.Parse(FileFunctions.ReadFile(
                        $"/USER/Sources-{InitialParametersClass.ApplicationNumber}.json"));
                return new CwsResponse
                {
                    Status = "Success",
                    Message = new List<object> {new CrestronResponse<JToken>(sources)}
                };
            }
            catch (Exception ex)
            {
                var message = new List<object>
                    {new ErrorMessage<string>(ex.Message), new StackTraceMessage<string>(ex.StackTrace)};
                log.Error(ex, "Error with Getting all Source Config");
                return new CwsResponse {Status = "Error", Message = message};
            }
        }

        /// <summary>
        ///     Returns all the sources in the config as a raw string
        /// </summary>
        /// <returns></returns>
        public string GetAllSourceConfigRaw()
        {
            try
            {
                // Returns the file text unparsed. ReadFile handles its own read errors, so a
                // missing file yields an empty string rather than "Error".
                return FileFunctions.ReadFile(
                    $"/USER/Sources-{InitialParametersClass.ApplicationNumber}.json");
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error with Getting all Source Config");
                return "Error";
            }
        }
    }
}
