namespace RenvoLin.Helpers
{
    using Newtonsoft.Json;

    /// <summary>
    /// Wraps an error's message as one entry of a cws response's message.
    /// </summary>
    /// <typeparam name="T">Type of the wrapped value.</typeparam>
    public class ErrorMessage<T>
    {
        public ErrorMessage(T value)
        {
            Message = value;
        }

        /// <summary>
        /// Gets the wrapped value.
        /// </summary>
        [JsonProperty("message")]
        public T Message { get; }
    }
}
