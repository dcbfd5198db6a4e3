/*
 * Revit external command that stops the live export session of the active view's document. The
 * session is found by the document object's hash code, the same key the plugin uses when starting
 * it.
 */
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Microsoft.Win32;
using RevitExporter;


namespace RevitExporter
{
	/// <summary>
	/// Command for stoping Lordero LiveSync exporter (LorderoPlugin)
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	[Journaling(JournalingMode.UsingCommandData)]
	public class CommandLiveStop : CommandBase
	{
		public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			//find plugin
			UIApplication rvt = commandData.Application;
			LorderoPlugin plugin = FindMainApplication(rvt);
			if (plugin != null)
			{
				// stop exporter connection
				int docId = commandData.View.Document.GetHashCode();
				plugin.StopConnection(docId);
			}

			// Succeeded is returned even when no plugin instance is found, so this command never
			// reports failure.
			return Result.Succeeded;
		}
	}
}
