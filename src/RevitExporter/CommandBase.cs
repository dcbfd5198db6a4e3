using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace RevitExporter
{
    /// <summary>
    /// Does nothing by itself; derived commands override Execute and share the application lookup
    /// below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
	[Journaling(JournalingMode.NoCommandData)]
    public class CommandBase : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Result.Succeeded;
        }

        // lookup for the application
        protected LorderoPlugin FindMainApplication(UIApplication uiapp)
        {
            // Returns the first loaded application of type LorderoPlugin, or null when none is
            // loaded, so callers must handle null.
            for (int i = 0; i < uiapp.LoadedApplications.Size; i++)
            {
                if (uiapp.LoadedApplications[i] is LorderoPlugin)
                {
                    return uiapp.LoadedApplications[i] as LorderoPlugin;
                }
            }

            return null;
        }
    }
}
