/*
 * Builds the About box in its constructor: each line is a label or link added to one top-down flow
 * panel, so the order of the Add calls is the order on screen. The form sizes itself around that
 * panel and cannot be resized or maximised.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RevitExporter
{
    /// <summary>
    /// About box: product, plugin, Revit and Windows versions, the installed Lordero versions and
    /// the links of the plugin.
    /// </summary>
    public class DialogAbout : Form
    {
        public DialogAbout()
        {
            Text = "About " + resources.ProductPresentationNames.PLUGIN_PRODUCT_NAME_NORMALIZED;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // With GrowAndShrink the form fits its content exactly, so no size is set anywhere.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // WrapContents false keeps every item in a single column however many versions are
            // listed.
            content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(10) };
            Controls.Add(content);

            AddLabel(resources.ProductPresentationNames.PLUGIN_PRODUCT_NAME_NORMALIZED).Font = new Font(Font, FontStyle.Bold);
            AddLabel("Plugin version: " + LorderoPlugin.AssemblyBuildVersion);
            AddLabel("Revit version: " + LorderoPlugin.RevitNumber);
            AddLabel("Windows version: " + LiveSyncUtils.GetSystemVersionString());
            AddLabel("Installed Lordero versions:");
            // One indented line per installed version; with none, only the heading shows.
            foreach (LorderoVersionInfo version in LorderoVersion.GetInstalledVersions())
            {
                AddLabel(String.Format("    {0} {1}.{2}.{3}.{4}", version.displayName, version.version.major, version.version.minor, version.version.revision, version.version.build));
            }

            if (LorderoPlugin.IsNewerPluginAvailable)
            {
                AddLabel("A newer version of the plugin is available.");
                AddLink("Download it", LorderoPlugin.URL_PLUGIN_DOWNLOAD);
            }

            AddLink("Website", LorderoPlugin.URL_LORDERO_WWW);
            AddLink("Free trial", LorderoPlugin.URL_LORDERO_TRIAL);
            AddLink("Support", LorderoPlugin.URL_PLUGIN_SUPPORT);

            // DialogResult OK makes a click close the box when it is shown modally; AcceptButton
            // makes Enter do the same.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            content.Controls.Add(ok);
            AcceptButton = ok;
        }

        private Label AddLabel(string text)
        {
            Label label = new Label { Text = text, AutoSize = true };
            content.Controls.Add(label);
            return label;
        }

        private void AddLink(string text, string url)
        {
            LinkLabel link = new LinkLabel { Text = text, AutoSize = true };
            // Each link's lambda captures its own url, which a click passes to Process.Start.
            link.LinkClicked += (sender, e) => Process.Start(url);
            content.Controls.Add(link);
        }

        private FlowLayoutPanel content;
    }
}
