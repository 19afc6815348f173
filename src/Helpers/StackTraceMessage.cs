namespace RenvoLin.Helpers
{
    using Newtonsoft.Json;

    /// <summary>
    /// Wraps an error's stack trace as one entry of a cws response's message.
    /// </summary>
    /// <typeparam name="T">Type of the wrapped value.</typeparam>
    public class StackTraceMessage<T>
    {
        public StackTraceMessage(T value)
        {
            StackTrace = value;
        }

        /// <summary>
        /// Gets the wrapped value.
        /// </summary>
        [JsonProperty("stackTrace")]
        public T StackTrace { get; }
    }
}
