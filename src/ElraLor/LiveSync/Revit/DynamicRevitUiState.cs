/*
 * Immutable snapshot of the sync state and the camera-sync flags; Default starts at Stop with both
 * flags false.
 */
using Autodesk.Revit.UI;

namespace ElraLor.LiveSync.Revit
{
    public class DynamicRevitUiState
    {
        public LiveSync.LiveSyncState State { get; init; }

        public bool CameraSyncEnabled { get; init; }

        public bool CameraSyncAvailable { get; init; }

        public static DynamicRevitUiState Default { get; } = new DynamicRevitUiState { State = LiveSync.LiveSyncState.Stop };
    }

}
