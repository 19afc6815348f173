/*
 * SignalR hub for panels. It keeps the last written data string and an id-to-label map in static
 * properties, so every hub instance and connection shares them. Labels are loaded lazily from a
 * per-application Labeler JSON file the first time GetLabels or UpdateLabels needs them, and are
 * then kept in memory. UpdateLabels changes one entry, notifies the other clients and rewrites the
 * whole file, and the Log methods let clients write into the server log at a chosen level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using RenvoLin.Helpers;
using Serilog.Core;

namespace RenvoLin.SignalR.Panel
{
    public class PanelHub : HubWithMetrics
    {
        private readonly Logger log = CrestronSink.GenerateLogger.NewLogger("API-PanelHub");
        /// <summary>
        /// Last value passed to WriteData; null until the first write.
        /// </summary>
        private static string Data { get; set; }
        /// <summary>
        /// Cached id-to-label map shared by all connections; null until it is first loaded.
        /// </summary>
        private static IDictionary<string, string> Labels { get; set; }

        protected override string GetMetricLabel()
        {
            return "panel";
        }

        /// <summary>
        /// Stores data before sending it, so GetData can return it to callers that connect later.
        /// </summary>
        public async void WriteData(string data)
        {
            Data = data;
            await Clients.All.SendAsync(Data);
        }

        public async void Broadcast(string data)
        {
            await Clients.All.SendAsync(data);
        }

        public string GetData()
        {
            return Data;
        }

        public void LogError(string error)
        {
            log.Error(error);
        }

        public void LogInfo(string message)
        {
            log.Information(message);
        }

        public void LogDebug(string message)
        {
            log.Debug(message);
        }

        public void LogFatal(string error)
        {
            log.Fatal(error);
        }


        /// <summary>
        /// Gets the Full label Object, for rev
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, string> GetLabels()
        {
            // When the file exists, the cached map is returned, and the file is read only while
            // the cache is null, so later edits to the file are not picked up. When the file is
            // absent, the cache is replaced by a new empty map on each call, which drops any
            // labels held only in memory.
            if (FileFunctions.FileExists($"/user/Labeler-{InitialParametersClass.ApplicationNumber}.json"))
            {

                if (Labels == null)
                    Labels = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(
                        FileFunctions.ReadFile($"/user/Labeler-{InitialParametersClass.ApplicationNumber}.json"));

                return Labels;
            }

            Labels = new ConcurrentDictionary<string, string>();

            return Labels;
        }

        /// <summary>
        /// Update Source Label
        /// </summary>
        /// <param name="id">Id of the source</param>
        /// <param name="label">new label</param>
        public async Task<CwsResponse> UpdateLabels(string id, string label)
        {

            // Loads the same way as GetLabels, except that an absent file creates an empty map
            // only when nothing is cached yet. This load sits outside the try, so a malformed file
            // throws to the caller instead of producing an Error response.
            if (Labels == null)
            {

                if (FileFunctions.FileExists($"/user/Labeler-{InitialParametersClass.ApplicationNumber}.json"))
                {
                    Labels = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(FileFunctions.ReadFile($"/user/Labeler-{InitialParametersClass.ApplicationNumber}.json"));

                }
                else
                {
                    Labels = new ConcurrentDictionary<string, string>();
                }
            }


            try
            {
                // Works as an upsert: an existing id is overwritten and a new id is added.
                // Example: the map {"1":"PC"} with the call ("2","Cam") becomes
                // {"1":"PC","2":"Cam"}, and that JSON is both sent and saved.
                if (Labels.ContainsKey(id))
                {
                    Labels[id] = label;
                }
                else
                {
                    Labels.Add(id, label);
                }

                var message = new List<object>();

                // Clients.Others skips the caller, which receives the Success response instead.
                // The whole map is sent, not only the changed entry.
                await Clients.Others.SendAsync("LabelsChanged", Labels);

                // The file is rewritten after the broadcast, from the full map.
                FileFunctions.WriteFile($"/user/Labeler-{InitialParametersClass.ApplicationNumber}.json", JsonConvert.SerializeObject(Labels));

                return new CwsResponse
                {
                    Status = "Success",
                    Message = message
                };

            }
            catch (Exception e)
            {
                // On failure the response carries the exception message and stack trace back to
                // the client.
                var message = new List<object>
                {
                    new ErrorMessage<string>(e.Message),
                    new StackTraceMessage<string>(e.StackTrace)
                };
                log.Error(e, $"Unable to update source labels.");

                return new CwsResponse
                {
                    Status = "Error",
                    Message = message
                };
            }

        }
    }
}
