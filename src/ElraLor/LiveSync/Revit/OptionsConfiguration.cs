namespace ElraLor.LiveSync.Revit
{
    /// <summary>
    /// Holds the registry location used to load and save the options.
    /// </summary>
    public class OptionsConfiguration
    {
        /// <summary>
        /// Relative path for registry options provider
        /// </summary>
        /// <remarks>
        /// Needs to begin with Software
        /// </remarks>
        public required string RegistryPath { get; init; }
    }
}
