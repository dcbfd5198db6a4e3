using System.Windows.Forms;
using ElraLor.Abstractions.Registry;
using ElraLor.LiveSync.Revit;
using ElraLor.LiveSync.Revit.Dialogs;
using Xunit;

namespace RevitExporter.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Runs show while a timer answers the dialog with Export, then Save in its file dialog, or
        /// with Cancel; after five seconds it closes whatever is open.
        /// </summary>
        static OptionsExporter Answer(Func<OptionsExporter> show, bool export)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            int ticks = 0;
            bool answered = false;
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (++ticks > 100)
                        form.Close();
                    else if (form.Text == "Save as COLLADA file")
                        form.AcceptButton.PerformClick();
                    else if ((form is DialogExporter || form is DialogExporterEx) && !answered)
                    {
                        answered = true;
                        IButtonControl button = export ? form.AcceptButton : form.CancelButton;
                        form.BeginInvoke(new Action(button.PerformClick));
                    }
                }
            };
            timer.Start();
            try
            {
                return show();
            }
            finally
            {
                timer.Dispose();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DialogShowsStoredOptionsAndExportReturnsThemWithThePath(bool extended)
        {
            var registry = new RegistryProvider();
            var configuration = new OptionsConfiguration { RegistryPath = "Software\\ElraLor\\PluginForRevit" };
            new OptionsExporter { InsertionPoint = 1, CollectTextures = false, ExportNodes = false, SkipInteriorDetails = true, EmbedTextures = true, ExportLights = false }.SaveToRegistry(registry, configuration);
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Func<OptionsExporter> show = () => extended
                ? new DialogExporterEx(registry, configuration).InitializeAndShow("model.dae", folder)
                : new DialogExporter(registry, configuration).InitializeAndShow("model.dae", folder);

            OptionsExporter chosen = Answer(show, true);

            Assert.Equal(Path.Combine(folder, "model.dae"), chosen.FilePath);
            Assert.Equal((1, false, false), (chosen.InsertionPoint, chosen.CollectTextures, chosen.ExportNodes));
            if (extended)
                Assert.Equal((true, true, false), (chosen.SkipInteriorDetails, chosen.EmbedTextures, chosen.ExportLights));
            Assert.Null(Answer(show, false));
        }
    }
}
