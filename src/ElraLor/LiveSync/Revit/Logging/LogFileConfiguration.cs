namespace ElraLor.LiveSync.Revit.Logging;

/// <summary>
/// Set once at initialisation; both values become part of the log file's path.
/// </summary>
public class LogFileConfiguration
{
    /// <summary>
    ///     Path to the log file directory.
    /// </summary>
    public required string Path { get; init; }
    /// <summary>
    ///     Log file name prefix
    /// </summary>
    public required string FilePrefix { get; init; }
}
