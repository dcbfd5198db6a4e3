/*
 * Writes text into the Revit main window's status bar through Win32 calls on the stored main
 * window handle.
 */
using Autodesk.Revit.UI;
using System.Windows.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace ElraLor.LiveSync.Revit
{
    public class RevitWindowUtility
    {
        private RevitMainWindow revitMainWindow;

        public RevitWindowUtility(RevitMainWindow revitMainWindow)
        {
            this.revitMainWindow = revitMainWindow;
        }

        public void SetStatusText(string text)
        {
            var revitMainHandle = new HWND(revitMainWindow.MainWindowHandle);
            // Finds the first direct child of the main window whose class is the standard Win32
            // status bar; if there is none, the text is dropped without an error.
            var statusBarHandle = PInvoke.FindWindowEx(revitMainHandle, HWND.Null, "msctls_statusbar32", "");
            if (!statusBarHandle.IsNull)
            {
                PInvoke.SetWindowText(statusBarHandle, text);
            }
        }
    }
}
