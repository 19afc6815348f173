namespace RenvoLin.Helpers
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Used to create a standard cws response.
    /// </summary>
    public class CwsResponse
    {
        /// <summary>
        /// Gets or sets the status of the response.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the message from the response.
        /// </summary>
        [JsonProperty("message")]
        public List<object> Message { get; set; }
    }
}
