namespace RenvoLin.SignalR.ChannelRing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Crestron.SimplSharp;
    using CrestronSink;
    using Helpers;
    using Microsoft.AspNetCore.SignalR;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RenvoLin.ConfigFile;
    using Serilog.Core;

    /// <summary>
    /// Channel ring helpers, responses, and managements.
    /// </summary>
    public class ChannelRing : HubWithMetrics
    {
        /// <summary>
        /// Every entry in this hub logs under this label, so failures from all ring operations
        /// share one log stream.
        /// </summary>
        private readonly Logger log = GenerateLogger.NewLogger("API-ChannelRing");

        /// <inheritdoc/>
        protected override string GetMetricLabel()
        {
            return "channel_ring";
        }

        /// <summary>
        /// Gets the stored channel ring information as a cws response.
        /// </summary>
        /// <param name="ringid">The ring id to get information from.</param>
        /// <returns>The channel ring information as a json object.</returns>
        public CwsResponse GetChannelRingInfo(string ringid)
        {
            // Any read or parse failure is returned to the caller as an Error response with the
            // message and stack trace, not thrown.
            try
            {
                // RingFilePath throws for an id containing a slash or backslash, so such ids end
                // up in the catch below.
                string info = FileFunctions.ReadFile(RingFilePath("/USER/ChannelRing", ringid));

                return new CwsResponse()
                {
                    Status = "Success",
                    Message = new List<object> { new { ChannelRingInfo = JToken.Parse(info) } },
                };
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to get channel ring info");
                return response;
            }
        }

        /// <summary>
        /// To get complete channel ring in an in order list.
        /// </summary>
        /// <param name="ringid">Channel ring id requested.</param>
        /// <returns>In order list of channels.</returns>
        public List<string> GetChannelRingInfoList(string ringid)
        {
            // This method has no try block. A bad ring id or malformed JSON throws to the caller
            // instead of returning an empty list.
            string info = FileFunctions.ReadFile(RingFilePath("/USER/ChannelRing", ringid));

            // A missing or empty file yields an empty list, so callers can treat an unknown ring
            // as having no channels.
            if (string.IsNullOrEmpty(info))
            {
                return new List<string>();
            }

            var channelring = JsonConvert.DeserializeObject<ChannelRingInfo>(info);

            return channelring.ChannelRing;
        }

        /// <summary>
        /// Used to overwrite or add channels to the room within a channel ring.
        /// </summary>
        /// <param name="ringid">Ring id to get and update.</param>
        /// <param name="areaid">The area id requested.</param>
        /// <returns>If updated.</returns>
        public CwsResponse AddAreaToChannelRing(string ringid, string areaid)
        {
            try
            {
                // The ring file must already exist and parse. Otherwise the exception is caught
                // and no area is recorded anywhere.
                var channelring = JsonConvert.DeserializeObject<ChannelRingInfo>(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)));

                // This list is only changed in memory here. It reaches disk only if
                // AttachAreaToRing below succeeds.
                channelring.AffectedAreas.Add(areaid);

                // AttachAreaToRing throws if the area already belongs to any ring. Because it runs
                // before the write, the ring file then keeps its old area list and stays in step
                // with the master file.
                this.AttachAreaToRing(ringid, areaid);

                // This write comes after the master file has been updated. If it fails, the master
                // file already maps the area to this ring while the ring file does not list it.
                FileFunctions.WriteFile(RingFilePath("/user/ChannelRing", ringid), JsonConvert.SerializeObject(channelring));
                return new CwsResponse()
                {
                    Status = "Success",
                    Message = new List<object> { new { ChannelRingId = ringid } },
                };
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to Update Channel Ring Areas.");
                return response;
            }
        }

        /// <summary>
        /// Used to remove the updated room from the channel ring.
        /// </summary>
        /// <param name="ringid">Ring id to get and remove from.</param>
        /// <param name="areaid">The area to be removed.</param>
        /// <returns>Returns success when removed.</returns>
        public CwsResponse RemoveAreaFromChannelRing(string ringid, string areaid)
        {
            try
            {
                var channelring = JsonConvert.DeserializeObject<ChannelRingInfo>(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)));
                // List.Remove does nothing when the area is absent, so removing an area that is
                // not listed still rewrites the file unchanged.
                channelring.AffectedAreas.Remove(areaid);

                // The area's entry is removed from the master map by area id alone, whatever ring
                // id it currently maps to.
                this.UnAttachAreaToRing(areaid);

                FileFunctions.WriteFile(RingFilePath("/user/ChannelRing", ringid), JsonConvert.SerializeObject(channelring));
                return new CwsResponse()
                {
                    Status = "Success",
                    Message = new List<object> { new { ChannelRingId = ringid } },
                };
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to Update Channel Ring Areas Order.");

                return response;
            }
        }

        /// <summary>
        /// Used when updating the order of channels.
        /// </summary>
        /// <param name="ringid">Ring id to update.</param>
        /// <param name="channels">Channel order to be added.</param>
        /// <returns>Returns success when updated.</returns>
        public CwsResponse UpdateChannelOrder(string ringid, List<string> channels)
        {
            try
            {
                var channelring = JsonConvert.DeserializeObject<ChannelRingInfo>(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)));
                // The whole stored order is replaced by the supplied list, and the list is saved
                // as given, including any duplicates or an empty list.
                channelring.ChannelRing = channels;

                FileFunctions.WriteFile(RingFilePath("/user/ChannelRing", ringid), JsonConvert.SerializeObject(channelring));
                // This notifies every connected client except the caller, after the file has been
                // written. The send is not awaited, so Success can be returned before delivery.
                this.Clients.Others.SendAsync("ChannelRingUpdated", ringid, channels);
                return new CwsResponse()
                {
                    Status = "Success",
                    Message = new List<object> { new { ChannelRingId = ringid } },
                };
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to Update Channel Ring Order.");
                return response;
            }
        }

        /// <summary>
        /// To return the Ring id of an area as a string.
        /// </summary>
        /// <param name="areaid">The area id to get ring id for.</param>
        /// <returns>Ring id of area.</returns>
        public string GetStringRingIdFromArea(string areaid)
        {
            try
            {
                string zoneInfo = FileFunctions.ReadFile("/USER/ChannelRingMaster.json");
                // A missing or empty master file means no area is attached, so an empty string is
                // returned rather than an error.
                if (string.IsNullOrEmpty(zoneInfo))
                {
                    return string.Empty;
                }

                var ringInfo = JsonConvert.DeserializeObject<ChannelRingMaster>(zoneInfo);
                // An empty string is the "not attached" value here. Callers cannot tell it apart
                // from a read failure, which also returns empty.
                return ringInfo.ZoneInformation.ContainsKey(areaid) ? ringInfo.ZoneInformation[areaid] : string.Empty;
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get string ring id from area id");
                return string.Empty;
            }
        }

        /// <summary>
        /// To return the Ring id of an area as a CWSResponse.
        /// </summary>
        /// <param name="areaid">The area id to get ring id for.</param>
        /// <returns>Ring id of area.</returns>
        public CwsResponse GetRingIdFromArea(string areaid)
        {
            try
            {
                // Unlike the string variant, an empty master file is not special-cased.
                // Deserializing it fails and the error is reported through the catch.
                var ringInfo = JsonConvert.DeserializeObject<ChannelRingMaster>(FileFunctions.ReadFile("/USER/ChannelRingMaster.json"));

                if (ringInfo.ZoneInformation.ContainsKey(areaid))
                {
                    return new CwsResponse
                    {
                        Status = "Success",
                        Message = new List<object> { new { ChannelRingId = ringInfo.ZoneInformation[areaid] } },
                    };
                }
                else
                {
                    // An unattached area is reported as Error, with the explanation carried in the
                    // ChannelRingId field.
                    return new CwsResponse
                    {
                        Status = "Error",
                        Message = new List<object> { new { ChannelRingId = "Area Not Attached to Channel Ring." } },
                    };
                }
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to Create new Channel Ring.");

                return response;
            }
        }

        /// <summary>
        /// Used to create a new channel ring.
        /// </summary>
        /// <param name="channelringinfo">Newly created channel ring.</param>
        /// <returns>Returns a success when created.</returns>
        public CwsResponse CreateNewChannelRing(string channelringinfo)
        {
            try
            {
                // The server always assigns a fresh GUID. Any Id in the submitted JSON is
                // overwritten on the next line.
                string id = Guid.NewGuid().ToString();

                var ringInfo = JsonConvert.DeserializeObject<ChannelRingInfo>(channelringinfo);
                ringInfo.Id = id;

                // The ring file is written before the areas are attached. If an area is already in
                // another ring, the attach loop throws and the new ring file remains on disk.
                FileFunctions.WriteFile($"/user/ChannelRing/ChannelRing-{id}.json", JsonConvert.SerializeObject(ringInfo));

                // Areas are attached one at a time. If one is rejected, the areas attached before
                // it stay mapped to the new id.
                foreach (var area in ringInfo.AffectedAreas)
                {
                    this.AttachAreaToRing(id, area);
                }

                return new CwsResponse()
                {
                    Status = "Success",
                    Message = new List<object> { new { SourceId = id } },
                };
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to Create new Channel Ring.");

                return response;
            }
        }

        /// <summary>
        /// Used to delete the ring.
        /// </summary>
        /// <param name="ringid">Requested ring id to delete.</param>
        /// <returns>Returns success when deleted.</returns>
        public CwsResponse DeleteChannelRing(string ringid)
        {
            try
            {
                // The ring file is deleted before the master entries are cleared. If the master
                // update fails, areas still map to a ring whose file is gone.
                FileFunctions.DeleteFile(RingFilePath("/USER/ChannelRing", ringid));
                // Every area mapped to this ring id is detached, so those areas no longer resolve
                // to any ring.
                this.RemoveRingMaster(ringid);

                return new CwsResponse()
                {
                    Status = "Success",
                    Message = new List<object>(),
                };
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, $"Unable to Delete Channel Ring {ringid}");

                return response;
            }
        }

        /// <summary>
        /// Used to get the next desired channel in the ring order based on the current source.
        /// </summary>
        /// <param name="ringid">Requested ring id.</param>
        /// <param name="currentsourceid">Current source id.</param>
        /// <returns>Returns the next channel in ring order as a CWSResponse.</returns>
        public CwsResponse GetNextChannel(string ringid, string currentsourceid)
        {
            try
            {
                // A file with no ChannelRing array gives null here, which takes the Error branch
                // below.
                var channels = JToken.Parse(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)))["ChannelRing"] as JArray;

                if (channels != null)
                {
                    // IndexOf returns -1 when the current source is not in the ring, so the result
                    // becomes entry 0. Example: ring [A,B,C] with current X gives A.
                    int nextIndex = channels.Select(x => x.Value<string>()).ToList().IndexOf(currentsourceid);

                    // This wraps from the last entry to the first. With [A,B,C] and current C, the
                    // index is 2, 3 > 2 sets it to -1, and entry 0, A, is returned. An empty ring
                    // also lands here, and channels[0] then throws into the catch.
                    if (nextIndex + 1 > channels.Count - 1)
                    {
                        nextIndex = -1;
                    }

                    return new CwsResponse()
                    {
                        Status = "Success",
                        Message = new List<object> { new { SourceId = channels[nextIndex + 1].Value<string>() } },
                    };
                }
                else
                {
                    return new CwsResponse()
                    {
                        Status = "Error",
                        Message = new List<object>(),
                    };
                }
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to get next channel ring info");

                return response;
            }
        }

        /// <summary>
        /// Used to get the next desired channel in the ring order based on the current source.
        /// </summary>
        /// <param name="ringid">Requested ring id.</param>
        /// <param name="currentsourceid">Current source id.</param>
        /// <returns>Returns the next channel in ring order as a string.</returns>
        public string GetNextChannelString(string ringid, string currentsourceid)
        {
            try
            {
                var ringInfo = JsonConvert.DeserializeObject<ChannelRingInfo>(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)));

                // An unknown current source gives -1, which the increment below turns into 0, the
                // first channel.
                int nextIndex = ringInfo.ChannelRing.IndexOf(currentsourceid);

                // The last entry wraps to index 0. An empty ring makes index 0 out of range, and
                // the catch returns an empty string.
                if (nextIndex + 1 > ringInfo.ChannelRing.Count - 1)
                {
                    nextIndex = 0;
                }
                else
                {
                    nextIndex++;
                }

                return ringInfo.ChannelRing[nextIndex];
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get next channel ring info");

                return string.Empty;
            }
        }

        /// <summary>
        /// Used to get the previous desired channel in the order based on the current source.
        /// </summary>
        /// <param name="ringid">Requested ring id.</param>
        /// <param name="currentsourceid">Current source id.</param>
        /// <returns>Returns the previous channel in ring order as a CWSResponse.</returns>
        public CwsResponse GetPreviousChannel(string ringid, string currentsourceid)
        {
            try
            {
                var channels = JToken.Parse(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)))["ChannelRing"] as JArray;

                if (channels != null)
                {
                    // An unknown current source (-1) and the first entry (0) both fail the check
                    // below, so both return the last channel.
                    int index = channels.Select(x => x.Value<string>()).ToList().IndexOf(currentsourceid);

                    // Setting the index to Count makes the index used below Count - 1, the last
                    // entry. Example: [A,B,C] with current A gives A's index 0, then 3, then entry
                    // 2, C. An empty ring gives index -1, which throws into the catch.
                    if (index - 1 < 0)
                    {
                        index = channels.Count;
                    }

                    return new CwsResponse()
                    {
                        Status = "Success",
                        Message = new List<object> { new { SourceId = channels[index - 1].Value<string>() } },
                    };
                }
                else
                {
                    return new CwsResponse()
                    {
                        Status = "Error",
                        Message = new List<object>(),
                    };
                }
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, "Unable to get previous channel ring info");

                return response;
            }
        }

        /// <summary>
        /// Used to get the previous desired channel in the order based on the current source.
        /// </summary>
        /// <param name="ringid">Requested ring id.</param>
        /// <param name="currentsourceid">Current source id.</param>
        /// <returns>Returns the previous channel in ring order as a string.</returns>
        public string GetPreviousChannelString(string ringid, string currentsourceid)
        {
            try
            {
                var ringInfo = JsonConvert.DeserializeObject<ChannelRingInfo>(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)));

                // With -1 for an unknown source, or 0 for the first entry, the branch below picks
                // the last channel.
                int index = ringInfo.ChannelRing.IndexOf(currentsourceid);

                if (index - 1 < 0)
                {
                    // An empty ring sets this to -1, and the indexer then throws into the catch,
                    // which returns an empty string.
                    index = ringInfo.ChannelRing.Count - 1;
                }
                else
                {
                    index--;
                }

                return ringInfo.ChannelRing[index];
            }
            catch (Exception e)
            {
                this.log.Error(e, "Unable to get previous channel ring info");

                return string.Empty;
            }
        }

        /// <summary>
        /// For getting the channel at a specific index in the ring order and returning it as a CWSResponse.
        /// </summary>
        /// <param name="ringid">Requested ring id.</param>
        /// <param name="index">Index of the desired channel.</param>
        /// <returns>A channel in order based on index as a CWSResponse.</returns>
        public CwsResponse GetChannelAtIndex(string ringid, int index)
        {
            try
            {
                var channels = JToken.Parse(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid)))["ChannelRing"] as JArray;

                if (channels != null)
                {
                    // The index is not range-checked. A negative or too large value throws inside
                    // JArray and is reported as an Error response.
                    return new CwsResponse()
                    {
                        Status = "Success",
                        Message = new List<object> { new { SourceId = channels[index].Value<string>() } },
                    };
                }
                else
                {
                    return new CwsResponse()
                    {
                        Status = "Error",
                        Message = new List<object>(),
                    };
                }
            }
            catch (Exception e)
            {
                var response = new CwsResponse()
                {
                    Status = "Error",
                    Message = new List<object> { new { Error = e.Message }, new { ErrorCause = e.StackTrace } },
                };

                this.log.Error(e, $"Unable to get channel at index {index}");

                return response;
            }
        }

        /// <summary>
        /// For getting the channel at a specific index in the ring order and returning it as a string.
        /// </summary>
        /// <param name="ringid">Requested ring id.</param>
        /// <param name="index">Index of the desired channel.</param>
        /// <returns>A channel in order based on index as a string.</returns>
        public string GetChannelAtIndexString(string ringid, int index)
        {
            try
            {
                // An out-of-range index, a missing file, or a null ChannelRing all end in the
                // catch and return an empty string.
                return JsonConvert.DeserializeObject<ChannelRingInfo>(FileFunctions.ReadFile(RingFilePath("/user/ChannelRing", ringid))).ChannelRing[index];
            }
            catch (Exception e)
            {
                this.log.Error(e, $"Unable to get channel at index {index}");
                return string.Empty;
            }
        }

        /// <summary>
        /// For getting a list of zone ring masters.
        /// </summary>
        /// <returns>A list of zones.</returns>
        public List<string> GetRingMasterList()
        {
            // There is no try block here. A malformed master file throws to the caller.
            string info = FileFunctions.ReadFile("/USER/ChannelRingMaster.json");

            if (string.IsNullOrEmpty(info))
            {
                return new List<string>();
            }

            var masterInfo = JsonConvert.DeserializeObject<ChannelRingMaster>(info);
            // Several areas can share one ring, so the values are de-duplicated to list each ring
            // id once.
            return masterInfo.ZoneInformation.Values.Distinct().ToList();
        }

        /// <summary>
        /// The id is placed into a file path, so any slash or backslash is rejected to keep the
        /// file inside the folder. A null or empty id passes and yields "ChannelRing-.json".
        /// </summary>
        private static string RingFilePath(string folder, string ringid)
        {
            if (!string.IsNullOrEmpty(ringid) && ringid.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                throw new ArgumentException("Invalid channel ring id.", nameof(ringid));
            }

            return $"{folder}/ChannelRing-{ringid}.json";
        }

        private void RemoveRingMaster(string ringid)
        {
            var masterInfo = new ChannelRingMaster();
            var toRemove = new List<string>();

            // The empty dictionary stands in when there is no master file, so the loops below run
            // on nothing and an empty map is written.
            masterInfo.ZoneInformation = new Dictionary<string, string>();

            string master = FileFunctions.ReadFile("/USER/ChannelRingMaster.json");
            if (!string.IsNullOrEmpty(master))
            {
                masterInfo = JsonConvert.DeserializeObject<ChannelRingMaster>(master);
            }

            // Matching keys are collected first because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (var kvp in masterInfo.ZoneInformation)
            {
                if (kvp.Value == ringid)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var key in toRemove)
            {
                masterInfo.ZoneInformation.Remove(key);
            }

            FileFunctions.WriteFile("/USER/ChannelRingMaster.json", JsonConvert.SerializeObject(masterInfo));
        }

        private void AttachAreaToRing(string ringid, string areaid)
        {
            var masterInfo = new ChannelRingMaster()
            {
                ZoneInformation = new Dictionary<string, string>(),
            };

            string master = FileFunctions.ReadFile("/USER/ChannelRingMaster.json");
            if (!string.IsNullOrEmpty(master))
            {
                masterInfo = JsonConvert.DeserializeObject<ChannelRingMaster>(master);
            }

            // Each area may belong to at most one ring. Adding a second mapping is refused, even
            // if it names the same ring.
            if (masterInfo.ZoneInformation.ContainsKey(areaid))
            {
                throw new Exception("Area is already in a channel ring, remove from " + masterInfo.ZoneInformation[areaid] + " first");
            }

            masterInfo.ZoneInformation.Add(areaid, ringid);

            FileFunctions.WriteFile("/USER/ChannelRingMaster.json", JsonConvert.SerializeObject(masterInfo));
        }

        private void UnAttachAreaToRing(string areaid)
        {
            // There is no empty-file fallback here, unlike AttachAreaToRing. A missing master file
            // makes this throw, and the caller's catch reports it.
            var masterInfo = JsonConvert.DeserializeObject<ChannelRingMaster>(FileFunctions.ReadFile("/USER/ChannelRingMaster.json"));

            // Dictionary.Remove returns false when the key is absent, so removing an area that is
            // not attached is not an error.
            masterInfo.ZoneInformation.Remove(areaid);

            FileFunctions.WriteFile("/USER/ChannelRingMaster.json", JsonConvert.SerializeObject(masterInfo));
        }
    }
}
