namespace RenvoLin.Helpers
{
    using System;
    using StandardHelpers;

    /// <summary>
    /// Used to raise program wide events.
    /// </summary>
    public static class EventHelpers
    {
        /// <summary>
        /// Event when the config file changes.
        /// </summary>
        public static event EventHandler<GenericEventArgs> ConfigFileChanged = (sender, e) => { };

        /// <summary>
        /// Event when the main device comes online.
        /// </summary>
        public static event EventHandler<GenericEventArgs> MainOnline = (sender, e) => { };

        /// <summary>
        /// Used to invoke the config change event.
        /// </summary>
        /// <param name="e">Event generic event args data.</param>
        public static void TriggerConfigFileChanged(GenericEventArgs e)
        {
            // Both events start with an empty handler, so they are never null unless every
            // subscriber is removed. The sender is always null because these are static events.
            ConfigFileChanged?.Invoke(null, e);
        }

        /// <summary>
        /// Used to invoke when the main room comes online.
        /// </summary>
        /// <param name="e">Event generic args data.</param>
        public static void TriggerMainOnline(GenericEventArgs e)
        {
            // Subscribers run synchronously on the caller's thread, so a handler that throws
            // reaches the code that raised the event.
            MainOnline?.Invoke(null, e);
        }
    }
}
