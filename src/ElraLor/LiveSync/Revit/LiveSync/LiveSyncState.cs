global using LiveSyncState = ElraLor.LiveSync.Revit.LiveSync.LiveSyncState;

namespace ElraLor.LiveSync.Revit.LiveSync
{
    /// <summary>
    /// State of a document's live sync. The global alias above lets the RevitExporter classes name
    /// this same enum as LiveSyncState.
    /// </summary>
    public enum LiveSyncState
    {
        Stop,
        Play,
        Pause
    }
}
