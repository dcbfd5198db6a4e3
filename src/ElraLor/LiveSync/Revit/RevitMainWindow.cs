/*
 * Wraps the Revit main window handle so other classes can take it as a dependency without holding
 * the Revit application object.
 */
using Autodesk.Revit.UI;

namespace ElraLor.LiveSync.Revit
{
    public class RevitMainWindow
    {
        public required nint MainWindowHandle { get; init; }

        public static RevitMainWindow Create(UIControlledApplication revitApp)
        {
            return new RevitMainWindow { 
                MainWindowHandle = revitApp.MainWindowHandle,
            };
        }
    }
}
