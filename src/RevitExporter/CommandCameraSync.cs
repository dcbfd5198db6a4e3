using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitExporter
{
    /// <summary>
    /// Turns camera sync on or off. The ribbon enables the button only while a document is
    /// connected.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
	[Journaling(JournalingMode.NoCommandData)]
    public class CommandCameraSync : CommandBase
    {
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            LorderoPlugin mainAddin = FindMainApplication(commandData.Application);
            if (mainAddin == null)
            {
                return Result.Cancelled;
            }

            // Only a perspective 3D view can follow the Lordero camera.
            if (mainAddin.IsCameraSyncAvailable)
            {
                mainAddin.CameraSync = !mainAddin.CameraSync;
            }

            return Result.Succeeded;
        }
    }
}
