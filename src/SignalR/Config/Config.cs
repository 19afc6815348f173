/*
 * Serves a SignalR hub, labelled "config" for metrics, that returns the JSON configuration file to
 * clients and stores new configuration with a change notice to every client. It also reads and
 * writes plain files under fixed folders on the processor. Every reply is a CwsResponse whose
 * Status is "Success" or "Error" and whose Message list carries the payload. Client-supplied file
 * names pass through PathWithin, which rejects any path that resolves outside the intended folder.
 * The file methods catch their own exceptions and return the error text and stack trace instead of
 * throwing to the client.
 */
using CrestronSink;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;
using RenvoLin.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RenvoLin.ConfigFile;
using Serilog.Core;
using Crestron.SimplSharp;


namespace RenvoLin.SignalR.Config
{
    public class Config : HubWithMetrics
    {
        readonly Logger log = GenerateLogger.NewLogger("API-ConfigHub");

        protected override string GetMetricLabel() => "config";

        public CwsResponse GetConfig()
        {

            // The text is parsed with JToken.Parse so the client receives structured JSON rather
            // than one quoted string; malformed file content throws out of the hub call, since
            // nothing here catches it.
            var data = FileFunctions.ReadFile(FileFunctions.ConfigFilePath);
            return new CwsResponse()
            {
                Status = "Success",
                Message = new List<object>()
                {
                    new { Data = JToken.Parse(data) },
                    new { ModifiedTime = FileFunctions.ConfigFileInfo }
                }
            };
        }

	    public async Task<CwsResponse> UpdateConfig(string data)
	    {
		    // The file is written before the broadcast, so clients reacting to "NewConfig" read
		    // the new content.
		    var writefile = FileFunctions.WriteConfigFile(data);
		    //send info to all clients that config is available. Clients then reach back to get config.
		    await Clients.All.SendAsync("NewConfig");
		    return new CwsResponse()
		    {
			    Status = "Success",
			    Message = new List<object>()
			    {
				    new {Writefile = writefile},
				    new { ModifiedTime = FileFunctions.ConfigFileInfo }
			    }
		    };
	    }

        /// <summary>
        /// Resolves filename against baseFolder and throws UnauthorizedAccessException unless the
        /// result stays inside it. For example, base "/user/Patching/" with "../x.csv" resolves to
        /// "/user/x.csv", which fails the prefix test. The trailing separator keeps a sibling such
        /// as "/user/PatchingOld/a" from matching the prefix "/user/Patching".
        /// </summary>
        private static string PathWithin(string baseFolder, string filename)
        {
            var basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, filename));
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
                throw new UnauthorizedAccessException($"File name '{filename}' is outside of {baseFolder}.");
            return fullPath;
        }

        public CwsResponse GetConfigFileInfo()
        {
            // Returns only the ConfigFileInfo value, without reading or parsing the file.
            return new CwsResponse()
            {
                Status = "Success",
                Message = new List<object>()
                {
                    new { ModifiedTime = FileFunctions.ConfigFileInfo }
                }
            };
        }

        public CwsResponse GetCSV(string filename)
        {
            var messages = new List<object>();
            try
            {
                // With no name, the default patch file is served; it is created empty first if
                // missing, so a fresh system returns an empty string instead of failing.
                if (string.IsNullOrEmpty(filename))
                {
                    if (!FileFunctions.FileExists("/user/Patching/defaultPatch.csv"))
                    {
                        FileFunctions.WriteFile("/user/Patching/defaultPatch.csv", string.Empty);
                    }
                    messages.Add(FileFunctions.ReadFile("/user/Patching/defaultPatch.csv"));
                    return new CwsResponse()
                    {
                        Status = "Success",
                        Message = messages
                    };
                }
                // Named files are confined to /user/Patching/; a rejected path throws and is
                // reported by the catch below.
                messages.Add(FileFunctions.ReadFile(PathWithin("/user/Patching/", filename)));
                return new CwsResponse()
                {
                    Status = "Success",
                    Message = messages
                };
            }
            catch (Exception e)
            {
                // The list is replaced, so the client gets only the exception text and stack
                // trace.
                messages = new List<object>() { new { Message = e.Message }, new { StackTrace = e.StackTrace } };
                log.Error(e, "Unable to get CSV File.");

                return new CwsResponse()
                {
                    Status = "Error",
                    Message = messages
                };
            }
        }

        public CwsResponse GetFile(string filename)
        {
            var messages = new List<object>();
            try
            {
                if (string.IsNullOrEmpty(filename))
                {
                    if (!FileFunctions.FileExists($"/user/MiscFiles/{filename}"))
                    {
                        FileFunctions.WriteFile($"/user/MiscFiles/{filename}", string.Empty);
                    }
                    messages.Add(FileFunctions.ReadFile($"/user/MiscFiles/{filename}"));
                    return new CwsResponse()
                    {
                        Status = "Success",
                        Message = messages
                    };
                }

                // Same confinement as GetCSV, here to /user/MiscFiles/.
                messages.Add(FileFunctions.ReadFile(PathWithin("/user/MiscFiles/", filename)));
                return new CwsResponse()
                {
                    Status = "Success",
                    Message = messages
                };
            }
            catch (Exception e)
            {
                messages = new List<object>() { new { Message = e.Message }, new { StackTrace = e.StackTrace } };
                log.Error(e, $"Unable to get {filename} File.");

                return new CwsResponse()
                {
                    Status = "Error",
                    Message = messages
                };
            }
        }

        public CwsResponse WriteFile(string filename, string data)
        {
            var messages = new List<object>();
            try
            {
                // The path is checked before writing, so a name escaping /user/MiscFiles/ writes
                // nothing and returns Error.
                var path = PathWithin("/user/MiscFiles/", filename);
                messages.Add(FileFunctions.WriteFile(path, data));
                // Every connected client, the writer included, is told the file name and its new
                // last-write time.
                Clients.All.SendAsync("FileChanged", filename, File.GetLastWriteTime(path));
                return new CwsResponse()
                {
                    Status = "Success",
                    Message = messages
                };
            }
            catch (Exception e)
            {
                messages = new List<object>() { new { Message = e.Message }, new { StackTrace = e.StackTrace } };
                log.Error(e, $"Unable to get {filename} File.");

                return new CwsResponse()
                {
                    Status = "Error",
                    Message = messages
                };
            }
        }
    }
}
