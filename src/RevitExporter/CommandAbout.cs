/*
 * Shows the About dialog modally when the command runs; control returns to Revit only after the
 * user closes it, and the result is always success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitExporter
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
	[Journaling(JournalingMode.NoCommandData)]
    public class CommandAbout : CommandBase
    {
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            DialogAbout dlgAbout = new DialogAbout();
            dlgAbout.ShowDialog();

            return Result.Succeeded;
        }
    }
}
