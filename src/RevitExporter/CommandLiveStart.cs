/*
 * Revit external command that starts the main add-in's live connection on the active document,
 * returning Cancelled when no document is open or the add-in application cannot be found.
 */
using Autodesk.Revit.Attributes;

namespace RevitExporter {
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around this command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class CommandLiveStart : CommandBase {
        public override Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) {
            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null) {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Main addin
            LorderoPlugin mainAddin = FindMainApplication(uiApp);
            if (mainAddin == null) {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            mainAddin.StartConnection(uiDoc);

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
