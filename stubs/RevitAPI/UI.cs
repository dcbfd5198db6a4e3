// A plain stand-in for Revit's API (Autodesk.Revit.UI): only what the add-in calls (README).
namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        public nint MainWindowHandle { get; set; }
    }
}
