using System.Windows.Input;
using Autodesk.Revit.UI;

namespace ElraLor.LiveSync.Revit;

/// <summary>
/// Ribbon helper that changes Enabled only when the value actually differs.
/// </summary>
public static class RevitUiExtensions
{
    public static void SetEnabled(this RibbonItem item, bool isEnabled)
    {
        if (item.Enabled != isEnabled)
        {
            item.Enabled = isEnabled;
            // Makes WPF re-query command states so the ribbon reflects the new enabled state.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
