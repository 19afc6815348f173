namespace RenvoLin.Helpers.ConsoleCommands
{
    /// <summary>
    /// Used to add a console command to the program only.
    /// </summary>
    public class ConsoleCommandData
    {
        /// <summary>
        /// Gets or sets the command string for how to use the console command.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of the command.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide the command from the help menu.
        /// </summary>
        public bool HiddenCommand { get; set; }

        /// <summary>
        /// Gets or sets the example usage to show in the header.
        /// </summary>
        public string ExampleUsage { get; set; }
    }
}
