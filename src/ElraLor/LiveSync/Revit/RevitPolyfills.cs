using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ElraLor.LiveSync.Revit;

/// <summary>
/// Extension methods that put ElementId values, symbol ids of instance and link nodes, and
/// ThemeChanged subscription behind one set of method names, so calling code uses the same calls
/// whatever form the underlying Revit API takes.
/// </summary>
public static class RevitPolyfills
{
    public static long Value(this ElementId id) { return id.Value; }
    
    public static ElementId SymbolId(this InstanceNode node)
    {
        return node.GetSymbolGeometryId().SymbolId;
    }

    public static ElementId SymbolId(this LinkNode node)
    {
        return node.SymbolId;
    }

    /// <summary>
    /// Named like a compiler-generated event accessor; it attaches the handler to
    /// application.ThemeChanged, and remove_ThemeChanged detaches it.
    /// </summary>
    public static void add_ThemeChanged(this UIControlledApplication application,
        EventHandler<ThemeChangedEventArgs> eventHandler)
    {
        application.ThemeChanged += eventHandler;
    }

    public static void remove_ThemeChanged(this UIControlledApplication application,
        EventHandler<ThemeChangedEventArgs> eventHandler)
    {
        application.ThemeChanged -= eventHandler;
    }
}
