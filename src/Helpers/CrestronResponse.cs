namespace RenvoLin.Helpers
{
    using Newtonsoft.Json;

    /// <summary>
    /// Wraps a payload as one entry of a cws response's message.
    /// </summary>
    /// <typeparam name="T">Type of the wrapped value.</typeparam>
    public class CrestronResponse<T>
    {
        public CrestronResponse(T value)
        {
            Data = value;
        }

        /// <summary>
        /// Gets the wrapped value.
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; }
    }
}
