using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace RevitExporter
{
    /// <summary>
    /// The ribbon of the plugin (start/pause/resume, stop, camera sync, export, about) and the
    /// message boxes that LorderoPlugin shows.
    /// </summary>
    public class RevitLiveUI
    {
        /// <summary>
        /// Builds the ribbon tab and panel. The buttons have no images.
        /// </summary>
        public RevitLiveUI(UIControlledApplication revitApp)
        {
            revitApp.CreateRibbonTab(TAB_NAME);
            RibbonPanel panel = revitApp.CreateRibbonPanel(TAB_NAME, "LiveSync");

            startButton = AddButton(panel, "LiveSyncStart", "Start", typeof(CommandLiveStart).FullName);
            stopButton = AddButton(panel, "LiveSyncStop", "Stop", typeof(CommandLiveStop).FullName);
            cameraSyncButton = AddButton(panel, "LiveSyncCameraSync", "Camera Sync", typeof(CommandCameraSync).FullName);
            panel.AddSeparator();
            AddButton(panel, "Export", "Export", "RevitExporter.CommandExport");
            AddButton(panel, "About", "About", typeof(CommandAbout).FullName);

            Update(LiveSyncState.Stop, false, false);
        }

        /// <summary>
        /// Shows the state of camera sync on its button.
        /// </summary>
        public bool CameraSync
        {
            set { cameraSyncButton.ItemText = value ? "Camera Sync: On" : "Camera Sync: Off"; }
        }

        /// <summary>
        /// The start button offers Start, Pause or Resume by state; stop works only while
        /// connected, camera sync only while connected and available for the view.
        /// </summary>
        public void Update(LiveSyncState state, bool cameraSync, bool cameraSyncAvailable)
        {
            startButton.ItemText = state == LiveSyncState.Play ? "Pause" : (state == LiveSyncState.Pause ? "Resume" : "Start");
            stopButton.Enabled = state != LiveSyncState.Stop;
            cameraSyncButton.Enabled = state != LiveSyncState.Stop && cameraSyncAvailable;
            CameraSync = cameraSync;
        }

        public void ShowHosts()
        {
            MessageBox.Show("LiveSync will not work on your computer.\n",
                "Lordero LiveSync - Host file hacked", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public void ShowSaveFirst()
        {
            MessageBox.Show("Please save your project before starting Lordero LiveSync.", "Lordero LiveSync - Save project first",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowSelectView()
        {
            MessageBox.Show("Please select a 3D view before starting Lordero LiveSync.", "Lordero LiveSync - Select 3D view",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowConnectionExist(string fileName)
        {
            MessageBox.Show(String.Format("Cannot start the LiveSync connection.\n\nFile \"{0}\" is being used by another instance of Revit.\n\n" +
                "Save the file with a different name or stop other connections.", fileName),
                "Lordero LiveSync - File already open", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// No Lordero of the required version is installed. True when the user wants to learn more.
        /// </summary>
        public bool ShowLorderoTrial()
        {
            DialogResult result = MessageBox.Show(String.Format(
                "You need to have Lordero {0} or newer to start LiveSync.\nAre you interested in learning more about the current version of Lordero?", PluginConfig.MIN_REQ_LORDERO_VERSION),
                "Lordero LiveSync - Newer Lordero version required", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// An installed Lordero of the required version is not running. askForAlwaysUse is false
        /// when an older Lordero runs; the box then asks to close it first. True when the user
        /// wants to start Lordero.
        /// </summary>
        public bool ShowLorderoStart(bool askForAlwaysUse)
        {
            DialogResult result = MessageBox.Show(String.Format("Lordero {0} or newer is not running.\n{1}Would you like to start Lordero now?",
                PluginConfig.MIN_REQ_LORDERO_VERSION, askForAlwaysUse ? "" : "Please close your current version.\n"),
                "Lordero LiveSync - Lordero is not running", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            return result == DialogResult.OK;
        }

        private static PushButton AddButton(RibbonPanel panel, string name, string text, string className)
        {
            return panel.AddItem(new PushButtonData(name, text, LorderoPlugin.AssemblyFullName, className)) as PushButton;
        }

        private const string TAB_NAME = "Lordero";

        private PushButton startButton;
        private PushButton stopButton;
        private PushButton cameraSyncButton;
    }
}
