/*
 * Exercises the channel ring hub over SignalR. It covers creating rings for areas, the master file
 * that maps each area to its ring, lookups by id and area, adding and removing areas, reordering,
 * and next, previous and index navigation. Each test starts from empty ring storage through
 * FreshRings and builds a ring of the three sources s1, s2, s3 through Create. Most methods answer
 * a JSON envelope with status and a message array. Their String-suffixed twins answer a bare
 * string, which is empty where the envelope would say Error.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenvoLin.Tests
{
    public class ChannelRingTests
    {
        /// <summary>
        /// Rings left by earlier tests on the same server would still claim areas, so the ring
        /// folder and master file are removed. The folder is then recreated empty. File.Delete does
        /// nothing when the master file is already gone.
        /// </summary>
        private static async Task<HubConnection> FreshRings()
        {
            if (Directory.Exists("/user/ChannelRing"))
                Directory.Delete("/user/ChannelRing", true);
            Directory.CreateDirectory("/user/ChannelRing");
            File.Delete("/user/ChannelRingMaster.json");
            return await Server.Connect("/channelring");
        }

        /// <summary>
        /// Returns the new ring's id, found under sourceId in the first message entry. It returns
        /// null when the status is not Success, so a refused creation can be checked with
        /// Assert.Null.
        /// </summary>
        private static async Task<string> Create(HubConnection hub, params string[] areas)
        {
            var ring = new JObject { ["AffectedAreas"] = new JArray(areas), ["ChannelRing"] = new JArray("s1", "s2", "s3") };
            var response = await hub.InvokeAsync<JToken>("CreateNewChannelRing", ring.ToString());
            return (string)response["status"] == "Success" ? (string)response["message"][0]["sourceId"] : null;
        }

        [Fact]
        public async Task RingsAreCreatedMappedToAreasListedAndDeleted()
        {
            await using var hub = await FreshRings();
            var id = await Create(hub, "kitchen", "den");
            Assert.NotNull(id);
            Assert.True(File.Exists($"/user/ChannelRing/ChannelRing-{id}.json"));
            // The master file maps each area name to its ring id under ZoneInformation. The second
            // area, den, is mapped too, not just the first.
            Assert.Equal(id, (string)JObject.Parse(File.ReadAllText("/user/ChannelRingMaster.json"))["ZoneInformation"]["den"]);
            // The den area already belongs to the ring above, so a second ring claiming it is
            // refused.
            Assert.Null(await Create(hub, "den"));

            var info = await hub.InvokeAsync<JToken>("GetChannelRingInfo", id);
            Assert.Equal(id, (string)info["message"][0]["channelRingInfo"]["Id"]);
            // The list comes back in ring order.
            Assert.Equal(new[] { "s1", "s2", "s3" }, await hub.InvokeAsync<List<string>>("GetChannelRingInfoList", id));
            Assert.Equal(id, (string)(await hub.InvokeAsync<JToken>("GetRingIdFromArea", "kitchen"))["message"][0]["channelRingId"]);
            // An area with no ring answers Error here and an empty string from the String variant
            // below.
            Assert.Equal("Error", (string)(await hub.InvokeAsync<JToken>("GetRingIdFromArea", "garage"))["status"]);
            Assert.Equal(id, await hub.InvokeAsync<string>("GetStringRingIdFromArea", "kitchen"));
            Assert.Equal("", await hub.InvokeAsync<string>("GetStringRingIdFromArea", "garage"));
            Assert.Equal(new[] { id }, await hub.InvokeAsync<List<string>>("GetRingMasterList"));
            // An id holding a path is answered with Error instead of being read as a file name.
            Assert.Equal("Error", (string)(await hub.InvokeAsync<JToken>("GetChannelRingInfo", "../ChannelRingMaster"))["status"]);

            // Deleting removes the ring file, frees its areas and drops it from the master list,
            // as the three checks below show.
            Assert.Equal("Success", (string)(await hub.InvokeAsync<JToken>("DeleteChannelRing", id))["status"]);
            Assert.False(File.Exists($"/user/ChannelRing/ChannelRing-{id}.json"));
            Assert.Equal("", await hub.InvokeAsync<string>("GetStringRingIdFromArea", "kitchen"));
            Assert.Empty(await hub.InvokeAsync<List<string>>("GetRingMasterList"));
        }

        [Fact]
        public async Task AreasAreAddedAndRemovedAndTheOrderIsShared()
        {
            await using var hub = await FreshRings();
            // A second connection records the ChannelRingUpdated broadcast, which has two
            // arguments, so its entry reads "ChannelRingUpdated <id> ...".
            await using var other = await Server.Connect("/channelring");
            var events = new ConcurrentQueue<string>();
            other.Record(events, "ChannelRingUpdated", 2);
            var id = await Create(hub, "kitchen");

            Assert.Equal("Success", (string)(await hub.InvokeAsync<JToken>("AddAreaToChannelRing", id, "den"))["status"]);
            Assert.Contains("den", JObject.Parse(File.ReadAllText($"/user/ChannelRing/ChannelRing-{id}.json"))["AffectedAreas"].Values<string>());
            Assert.Equal(id, await hub.InvokeAsync<string>("GetStringRingIdFromArea", "den"));
            // Adding an area the ring already holds is an error.
            Assert.Equal("Error", (string)(await hub.InvokeAsync<JToken>("AddAreaToChannelRing", id, "den"))["status"]);

            Assert.Equal("Success", (string)(await hub.InvokeAsync<JToken>("RemoveAreaFromChannelRing", id, "den"))["status"]);
            Assert.DoesNotContain("den", JObject.Parse(File.ReadAllText($"/user/ChannelRing/ChannelRing-{id}.json"))["AffectedAreas"].Values<string>());
            Assert.Equal("", await hub.InvokeAsync<string>("GetStringRingIdFromArea", "den"));

            // The given list replaces the whole order. Passing only s3 and s1 leaves a ring of two
            // in that order.
            Assert.Equal("Success", (string)(await hub.InvokeAsync<JToken>("UpdateChannelOrder", id, new List<string> { "s3", "s1" }))["status"]);
            Assert.Equal(new[] { "s3", "s1" }, await hub.InvokeAsync<List<string>>("GetChannelRingInfoList", id));
            // The broadcast arrives asynchronously, so the queue is polled. The first argument is
            // the ring id.
            Server.Until(() => events.Any(e => e.StartsWith("ChannelRingUpdated " + id)), "ChannelRingUpdated");
        }

        /// <summary>
        /// On s1, s2, s3: next after s3 wraps to s1, and previous from s2 gives s1. A current
        /// source that is not in the ring gives the first source for next and the last one for
        /// previous. Each case is checked through both the envelope method and its String twin.
        /// </summary>
        [Theory]
        [InlineData("GetNextChannel", "s3", "s1")]
        [InlineData("GetNextChannel", "unknown", "s1")]
        [InlineData("GetPreviousChannel", "s2", "s1")]
        [InlineData("GetPreviousChannel", "unknown", "s3")]
        public async Task NextAndPreviousWrapAroundTheRing(string method, string current, string expected)
        {
            await using var hub = await FreshRings();
            var id = await Create(hub, "kitchen");
            Assert.Equal(expected, (string)(await hub.InvokeAsync<JToken>(method, id, current))["message"][0]["sourceId"]);
            Assert.Equal(expected, await hub.InvokeAsync<string>(method + "String", id, current));
        }

        [Fact]
        public async Task ChannelAtIndexRefusesAnIndexOutOfRange()
        {
            await using var hub = await FreshRings();
            var id = await Create(hub, "kitchen");
            // Indexes count from zero, so 1 gives s2. Index 3 is one past the last of three
            // sources and is refused: Error in the envelope, empty from the String twin.
            Assert.Equal("s2", (string)(await hub.InvokeAsync<JToken>("GetChannelAtIndex", id, 1))["message"][0]["sourceId"]);
            Assert.Equal("s2", await hub.InvokeAsync<string>("GetChannelAtIndexString", id, 1));
            Assert.Equal("Error", (string)(await hub.InvokeAsync<JToken>("GetChannelAtIndex", id, 3))["status"]);
            Assert.Equal("", await hub.InvokeAsync<string>("GetChannelAtIndexString", id, 3));
        }
    }
}
