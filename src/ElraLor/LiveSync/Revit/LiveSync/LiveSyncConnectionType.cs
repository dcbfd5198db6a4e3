namespace ElraLor.LiveSync.Revit.LiveSync
{
    /// <summary>
    /// The application on the other end of a LiveSync connection.
    /// </summary>
    public enum LiveSyncConnectionType
    {
        Lordero,
        Axogram
    }
}
