/*
 * Runs the export command. It checks that the active view is 3D, proposes a .dae name and folder,
 * and shows either the normal options dialog or, with Shift held, the extended one. ExportView3D
 * renders a small PNG thumbnail of the view to a temp file and runs a CustomExporter over the
 * view. It runs a second pass for solids only when the first pass finds any, then has the context
 * write the file, passing the thumbnail path. The last export folder is kept on the plugin
 * application between runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.IO;
using System.Windows.Forms;
using System.Windows.Input;
using ElraLor.Abstractions.Registry;
using ElraLor.LiveSync.Revit;
using ElraLor.LiveSync.Revit.Dialogs;

namespace RevitExporter
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
	[Journaling(JournalingMode.NoCommandData)]
    public class CommandExport : CommandBase
    {
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;

            if (uidoc == null)
            {
                return Result.Failed;
            }

            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            Document document = uidoc.Document;

            if (document == null)
            {
                return Result.Failed;
            }

            // must be in 3D view
            if (!(document.ActiveView is View3D))
            {
                // A view that is not 3D is not an error: the user is told what to do and the
                // command still ends as succeeded.
                string strTitle = "Lordero LiveSync - Select 3D view";
                System.Windows.Forms.MessageBox.Show("Please select a 3D view to export.",
                    strTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Succeeded;
            }

			// Get the default path in the first DB is open
			string filePath = document.PathName == "" ? "untitled.rvt" : document.PathName;

            // Get the title of the current document
            string fileName = Path.GetFileName(filePath).Replace(".rvt", ".dae");

            // previous saving location
            LorderoPlugin mainApp = FindMainApplication(uiapp);
            // A remembered folder wins; with no plugin or an empty value, the document's own
            // folder is used, e.g. "C:\Models\House.rvt" gives "C:\Models" and the name
            // "House.dae", while an unsaved document gives "untitled.dae" and an empty folder.
            string initialExportDirectory = mainApp != null ? mainApp.LastExportFolder : "";
            if (initialExportDirectory == "") initialExportDirectory = Path.GetDirectoryName(filePath);

            // check for expert mode
            OptionsExporter exportingOptions;
            RegistryProvider registryProvider = new RegistryProvider();
            OptionsConfiguration configuration = new OptionsConfiguration { RegistryPath = "Software\\ElraLor\\PluginForRevit" };

            // Shift is read at the moment the command starts, so holding either Shift key while
            // launching picks the extended dialog.
            bool expertMode = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (expertMode)
            {
                exportingOptions = new DialogExporterEx(registryProvider, configuration).InitializeAndShow(fileName, initialExportDirectory);
            }
            else
            {
                exportingOptions = new DialogExporter(registryProvider, configuration).InitializeAndShow(fileName, initialExportDirectory);
            }

            // A null result means the dialog produced no options, so nothing is exported and the
            // command still ends as succeeded.
            if (exportingOptions == null)
            {
                return Result.Succeeded;
            }

            // ExportView3D takes the view id from MainView3D for both the thumbnail and the export
            // passes, so it must be set before that call.
            exportingOptions.MainView3D = document.ActiveView as View3D;
            if (mainApp != null)
            {
                // The folder of the chosen file becomes the starting folder for the next export in
                // this session.
                mainApp.LastExportFolder = Path.GetDirectoryName(exportingOptions.FilePath);
            }
           
            // export
            ExportView3D(document, exportingOptions);

            return Result.Succeeded;
        }

        internal void ExportView3D(Document document, OptionsExporter exportingOptions)
        {
            ExportContextExport exportContextExport = new ExportContextExport(document, exportingOptions);

            CustomExporter exporter = new CustomExporter(document, exportContextExport);
            exporter.IncludeGeometricObjects = false;
            // With this off, errors raised while exporting single elements do not end the pass.
            exporter.ShouldStopOnError = false;

            // The view window stays disabled for the whole export and is enabled again only after
            // the try block ends.
            RevitWindowUtility.EnableViewWindow(false);

            string fileNamePNG = "";
            try
            {
                // export texture thumbnail
                try
                {
                        // Thumbnail errors are caught separately, so a failed image only clears
                        // fileNamePNG and the model export still runs.
                        ElementId mainViewElementID = exportingOptions.MainView3D!.Id;

                        // temp PNG
                        fileNamePNG = Path.GetTempFileName();

                        // export the view to PNG
                        ImageExportOptions imageExportOptions = new ImageExportOptions();
                        imageExportOptions.ZoomType = ZoomFitType.FitToPage;
                        // The image is 128 pixels wide, since FitDirection is horizontal and the
                        // view is fitted to the page.
                        imageExportOptions.PixelSize = 128;
                        imageExportOptions.ImageResolution = ImageResolution.DPI_72;
                        imageExportOptions.FitDirection = FitDirectionType.Horizontal;
                        // SetOfViews limits the image export to the single view id passed to
                        // SetViewsAndSheets below.
                        imageExportOptions.ExportRange = ExportRange.SetOfViews;
                        imageExportOptions.HLRandWFViewsFileType = ImageFileType.PNG;
                        imageExportOptions.ShadowViewsFileType = ImageFileType.PNG;
                        imageExportOptions.FilePath = fileNamePNG;

                        // set the active view
                        IList<ElementId> views = new List<ElementId>();
                        views.Add(mainViewElementID);

                        imageExportOptions.SetViewsAndSheets(views);
                        document.ExportImage(imageExportOptions);
                        // The empty file from GetTempFileName is not the image; it is removed
                        // before the name is rebuilt.
                        File.Delete(fileNamePNG);

                        // The real image path is rebuilt from the temp file's folder and base name
                        // plus the suffix that GetFileName gives for this view, then ".png", e.g.
                        // "tmp1A2B.tmp" becomes "tmp1A2B" + suffix + ".png" in the same folder; if
                        // no such file exists, no thumbnail is passed on.
                        fileNamePNG = Path.Combine(Path.GetDirectoryName(fileNamePNG), Path.GetFileNameWithoutExtension(fileNamePNG) + ImageExportOptions.GetFileName(document, mainViewElementID) + ".png");
                        if (!File.Exists(fileNamePNG)) fileNamePNG = "";
                }
                catch (Exception)
                {
                    // At this point fileNamePNG may name either the temp file or the rebuilt
                    // image, so whichever exists is removed.
                    if (File.Exists(fileNamePNG)) File.Delete(fileNamePNG);
                    fileNamePNG = "";
                }

                // Make a pass through the 3D view to collect information about each
                // piece of geometry we want to export
                //
                exportContextExport.IsSolidsPass = false;
                // The first pass runs with IsSolidsPass false, and during it the context records
                // in HasSolids whether the view has solids.
                exporter.Export(new List<ElementId> { exportingOptions.MainView3D!.Id });

                // The same exporter runs the view a second time only when solids were found, and
                // afterwards the context writes the file with the thumbnail path, or with an empty
                // string when there is none.
                if (exportContextExport.HasSolids)
                {
                    // second pass: solids
                    exportContextExport.IsSolidsPass = true;
                    exporter.Export(new List<ElementId> { exportingOptions.MainView3D!.Id });
                }

                // write the exported file
                exportContextExport.WriteFile(fileNamePNG);
            }
            catch (Exception e)
            {
                // The context's own report text is appended after the exception message in the
                // warning box.
                string errorText = exportContextExport != null ? exportContextExport.GetExceptionRaport() : "";
                System.Windows.Forms.MessageBox.Show(string.Format("Error exporting document \"{0}\"\nDescription: {1}{2}", document.Title, e.Message, errorText), "Lordero Collada exporter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Clean up temporary PNG
                if (fileNamePNG != "" && File.Exists(fileNamePNG))
                    File.Delete(fileNamePNG);
            }

            // This runs after the catch has shown any export error, so the view window comes back
            // both after success and after a reported failure.
            RevitWindowUtility.EnableViewWindow(true);
        }
    }
}
