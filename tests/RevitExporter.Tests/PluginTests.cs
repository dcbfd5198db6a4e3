/*
 * Drives the plugin through its startup, its ribbon commands and the Revit events it handles. It
 * checks what the plugin writes by reading the channel through a LiveConnection in this process.
 * Each test gets a new document with one wall box, a freshly started plugin and an activated
 * document. The test then registers an install, clicks buttons and raises change or idling events.
 * Click answers every modal box from a timer and returns the boxes' captions. Dispose closes the
 * reader and the document and deletes the registry keys the tests create.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using LiveSyncAPI;
using Microsoft.Win32;
using Xunit;

namespace RevitExporter.Tests
{
    /// <summary>
    /// The plugin as Revit runs it: OnStartup, then the ribbon's commands and Revit's events. The
    /// boxes it shows are answered here, and Lordero's side reads the channel in this process.
    /// </summary>
    public class PluginTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string PluginVersions = @"SOFTWARE\ElraLor\LiveSyncSettings\PluginVersions";
        /// <summary>
        /// The GUID suffix gives each test instance its own uninstall entry, so entries from other
        /// tests or earlier runs do not mix with this one.
        /// </summary>
        readonly string installKey = Uninstall + "\\test-" + Guid.NewGuid().ToString("N");
        readonly Document doc = TestModel.NewDocument("tower");
        readonly View3D view;
        readonly ElementId brick;
        readonly Element wall;
        readonly UIApplication uiApp;
        readonly UIDocument uiDoc;
        readonly LiveConnection reader = new LiveConnection();

        public PluginTests()
        {
            view = (View3D)doc.ActiveView;
            brick = Material.Create(doc, "Brick");
            // A 10 by 1 by 10 box has six faces of four points each, so one streamed wall gives
            // the 24 points the tests expect.
            wall = TestModel.AddBox(doc, new Wall(), BuiltInCategory.OST_Walls, brick, XYZ.Zero, new XYZ(10, 1, 10));
            uiApp = new UIApplication(doc.Application);
            var plugin = new LorderoPlugin();
            uiApp.LoadedApplications.Append(plugin);
            // The plugin is added to the loaded applications before OnStartup runs, and the test
            // fails here unless startup succeeds.
            Assert.Equal(Result.Succeeded, plugin.OnStartup(new UIControlledApplication(uiApp)));
            uiDoc = uiApp.ActivateDocument(doc);
        }

        public void Dispose()
        {
            reader.Dispose();
            doc.Close(false);
            // Passing false lets cleanup go ahead even when a test never created these keys.
            Registry.LocalMachine.DeleteSubKeyTree(installKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(PluginVersions, false);
        }

        /// <summary>
        /// A Lordero install as its installer registers it.
        /// </summary>
        void Install(string version)
        {
            using var key = Registry.LocalMachine.CreateSubKey(installKey);
            key.SetValue("DisplayName", "Lordero Pro");
            key.SetValue("DisplayVersion", version);
            key.SetValue("InstallLocation", "/nonexistent/lordero/");
        }

        /// <summary>
        /// The panels are read again on every use, so labels and Enabled flags show the ribbon's
        /// current state. ToDictionary throws if two buttons share a Name.
        /// </summary>
        Dictionary<string, PushButton> Buttons => uiApp.GetRibbonPanels("Lordero").SelectMany(p => p.GetItems()).OfType<PushButton>().ToDictionary(b => b.Name);

        /// <summary>
        /// Runs an enabled button's command as Revit does; every box it shows gets the answer and
        /// its caption is returned.
        /// </summary>
        List<string> Click(string button, DialogResult answer = DialogResult.Cancel, Action<Form> look = null)
        {
            PushButton pushButton = Buttons[button];
            Assert.True(pushButton.Enabled);
            // The command is created by reflection from the assembly path and class name the
            // button carries, so a wrong ClassName fails here.
            var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(pushButton.AssemblyName).GetType(pushButton.ClassName));
            var captions = new List<string>();
            // This Windows Forms timer ticks on the UI thread and keeps running while a modal box
            // pumps messages. Every 20 ms it answers any modal form that has no result yet, and
            // setting DialogResult closes that form. The ToList snapshot is needed because closing
            // forms changes OpenForms during the loop.
            using var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList())
                {
                    captions.Add(form.Text);
                    look?.Invoke(form);
                    form.DialogResult = answer;
                }
            };
            timer.Start();
            string message = "";
            // The command must report Succeeded even when it refuses and only shows a box. The
            // tests tell refusals apart only by the captions collected here.
            Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData { Application = uiApp, View = doc.ActiveView }, ref message, new ElementSet()));
            return captions;
        }

        /// <summary>
        /// Start with Lordero installed but not running: the start box is answered Cancel, and the
        /// connection opens.
        /// </summary>
        void Start()
        {
            Install("8.5");
            Assert.Equal(new[] { "Lordero LiveSync - Lordero is not running" }, Click("LiveSyncStart"));
            // Open returns 0 when the channel exists, so after Start the channel must be present.
            Assert.Equal(0, reader.Open(ConnectionName));
        }

        /// <summary>
        /// The channel name comes from the document path: every "/" becomes "\" and ".rvt" becomes
        /// ".dae". For example, "/tmp/tower-x.rvt" becomes "\tmp\tower-x.dae".
        /// </summary>
        string ConnectionName => doc.PathName.Replace("/", "\\").Replace(".rvt", ".dae");

        /// <summary>
        /// Whether Lordero finds the channel now.
        /// </summary>
        bool Open()
        {
            // The reader is closed first, so the result shows whether the channel exists now and
            // not whether it was open before.
            reader.Close();
            return reader.Open(ConnectionName) == 0;
        }

        /// <summary>
        /// Adds up PointCount over the geometry buffer of every surface block. Each Geometry must
        /// be initialised before it is read. The sum is taken as long and then cast to uint.
        /// </summary>
        uint Points() => (uint)reader.GetBlocks<BlockSurface>((uint)BlockType.surface).Sum(b =>
        {
            var geometry = new Geometry(reader.OpenBuffer(b.GeometryBufferId));
            geometry.Init();
            return (long)geometry.PointCount;
        });

        /// <summary>
        /// Raises DocumentChanged with the given elements listed as added and with empty modified
        /// and deleted lists.
        /// </summary>
        void Change(params Element[] added) => doc.Application.RaiseDocumentChanged(new DocumentChangedEventArgs(doc, added.Select(e => e.Id).ToList(), new List<ElementId>(), new List<ElementId>()));

        /// <summary>
        /// A disabled button's label gets " (off)", so one array shows both the text and the state
        /// of every button.
        /// </summary>
        string[] Ribbon() => Buttons.Values.Select(b => b.ItemText + (b.Enabled ? "" : " (off)")).ToArray();

        [Fact]
        public void StartupMakesTheRibbonAndStartStreamsPausesResumesAndStops()
        {
            Assert.Equal(new[] { "Start", "Stop (off)", "Camera Sync: Off (off)", "Export", "About" }, Ribbon());
            Assert.Equal("RevitExporter.CommandExport", Buttons["Export"].ClassName);

            Start();
            // 24 points means exactly the one wall was streamed.
            Assert.Equal(24u, Points());
            Assert.Equal(new[] { "Pause", "Stop", "Camera Sync: On", "Export", "About" }, Ribbon());
            // The start button toggles between Pause and Resume while the connection is open.
            Click("LiveSyncStart");
            Assert.Equal("Resume", Buttons["LiveSyncStart"].ItemText);
            Click("LiveSyncStart");
            Assert.Equal("Pause", Buttons["LiveSyncStart"].ItemText);

            Click("LiveSyncStop");
            Assert.Equal(new[] { "Start", "Stop (off)", "Camera Sync: Off (off)", "Export", "About" }, Ribbon());
            Assert.False(Open());
        }

        [Fact]
        public void ChangesInTheSyncedViewGoAtOnceOthersOnIdling()
        {
            Start();
            Change(TestModel.AddBox(doc, new Wall(), BuiltInCategory.OST_Walls, Material.Create(doc, "Steel"), new XYZ(20, 0, 0), new XYZ(30, 1, 10)));
            // A box added while the synced 3D view is active is streamed during the change event:
            // two boxes give 48 points.
            Assert.Equal(48u, Points());

            uiDoc.ActiveView = doc.AddElement(new Autodesk.Revit.DB.View { Name = "Level 1", ViewType = ViewType.FloorPlan });
            Change(TestModel.AddBox(doc, new Wall(), BuiltInCategory.OST_Walls, Material.Create(doc, "Glass"), new XYZ(40, 0, 0), new XYZ(50, 1, 10)));
            // With a floor plan active, the third box is held back until Idling. After Idling the
            // count reaches 72, three boxes of 24.
            Assert.Equal(48u, Points());
            uiApp.RaiseIdling();
            Assert.Equal(72u, Points());
        }

        [Fact]
        public void IdlingWritesTheCameraWhileCameraSyncIsOnAndTheCommandFlipsIt()
        {
            view.SetOrientation(new ViewOrientation3D(new XYZ(10, 20, 5), XYZ.BasisZ, XYZ.BasisY));
            Start();
            uiApp.RaiseIdling();
            BlockView camera = reader.GetBlocks<BlockView>((uint)BlockType.viewSync).Single();
            Assert.Equal((1u, "{3D}"), (camera.SyncEnabled, camera.Name));
            // The camera at (10, 20, 5) feet must come out in metres with Z second: 10 × 0.3048 =
            // 3.048, 5 ft gives 1.524 and 20 ft gives 6.096.
            Assert.Equal(new[] { 3.048f, 1.524f, 6.096f }, camera.Pos.Select(v => (float)Math.Round(v, 3)));

            Click("LiveSyncCameraSync");
            Assert.Equal("Camera Sync: Off", Buttons["LiveSyncCameraSync"].ItemText);
            uiApp.RaiseIdling();
            // The block read before the toggle is checked again, so the test expects it to show
            // the plugin's later write of 0.
            Assert.Equal(0u, camera.SyncEnabled);
        }

        /// <summary>
        /// A second document that is refused leaves the camera synced from the connected one.
        /// </summary>
        [Fact]
        public void RefusedSecondDocumentLeavesTheConnectedOneSynced()
        {
            Start();
            var unsaved = new Document("draft", "", doc.Application);
            uiApp.ActivateDocument(unsaved).ActiveView = unsaved.AddElement(new Autodesk.Revit.DB.View { Name = "Level 1", ViewType = ViewType.FloorPlan });
            // The unsaved draft is refused while the first document stays connected. The next
            // Idling must still mark the camera block as synced.
            Assert.Equal(new[] { "Lordero LiveSync - Save project first" }, Click("LiveSyncStart"));
            uiApp.RaiseIdling();
            Assert.Equal(1u, reader.GetBlocks<BlockView>((uint)BlockType.viewSync).Single().SyncEnabled);
        }

        [Fact]
        public void ActivatingAnother3DViewRebindsAndClosingTheDocumentStops()
        {
            Start();
            var other = doc.AddElement(new View3D { Name = "Back", IsPerspective = true });
            other.HideElements(new List<ElementId> { wall.Id });
            uiDoc.ActiveView = other;
            // Activating another 3D view moves the stream to it. Since that view hides the only
            // wall, no surface points remain.
            Assert.Equal(0u, Points());

            doc.Close(false);
            Assert.Equal("Start", Buttons["LiveSyncStart"].ItemText);
            Assert.False(Open());
        }

        [Fact]
        public void LorderoLeavingStopsOnIdling()
        {
            Start();
            // The reader side sets status value 2, and the plugin must react on the next Idling by
            // stopping and removing the channel.
            reader.SetStatus(2);
            uiApp.RaiseIdling();
            Assert.Equal("Start", Buttons["LiveSyncStart"].ItemText);
            Assert.False(Open());
        }

        [Fact]
        public void StartRefusesUnsavedDocumentsAndOtherViews()
        {
            Install("8.5");
            uiDoc.ActiveView = doc.AddElement(new Autodesk.Revit.DB.View { Name = "Level 1", ViewType = ViewType.FloorPlan });
            Assert.Equal(new[] { "Lordero LiveSync - Select 3D view" }, Click("LiveSyncStart"));
            doc.PathName = "";
            // Here the view is still a floor plan, yet the box asks to save, so the saved-path
            // check must come before the 3D-view check.
            Assert.Equal(new[] { "Lordero LiveSync - Save project first" }, Click("LiveSyncStart"));
            Assert.Equal("Start", Buttons["LiveSyncStart"].ItemText);
            Assert.False(Open());
        }

        /// <summary>
        /// An install older than the plugin needs counts as none.
        /// </summary>
        [Fact]
        public void StartWithoutLorderoOffersToLearnMore()
        {
            Install("8.2");
            // Version 8.2 counts as no install. The offer is answered No, and no channel is
            // opened.
            Assert.Equal(new[] { "Lordero LiveSync - Newer Lordero version required" }, Click("LiveSyncStart", DialogResult.No));
            Assert.False(Open());
        }

        [Fact]
        public void StartOnANameInUseSaysTheFileIsOpen()
        {
            using var first = new LiveConnection();
            // A second connection already holds this name, so Start shows the not-running box and
            // then reports that the file is open.
            first.Create(ConnectionName, 16);
            Install("8.5");
            Assert.Equal(new[] { "Lordero LiveSync - Lordero is not running", "Lordero LiveSync - File already open" }, Click("LiveSyncStart"));
            Assert.Equal("Start", Buttons["LiveSyncStart"].ItemText);
        }

        /// <summary>
        /// Mono's Environment.SystemDirectory is empty, so the check reads drivers/etc/hosts under
        /// the current folder.
        /// </summary>
        [Fact]
        public void StartRefusesAHostsFileNamingTheVendor()
        {
            string folder = Path.Combine(Path.GetTempPath(), "hosts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "drivers", "etc"));
            File.WriteAllText(Path.Combine(folder, "drivers", "etc", "hosts"), "127.0.0.1 localhost\n0.0.0.0 activation.lordero.com\n");
            string current = Environment.CurrentDirectory;
            // The hosts file is written under the temp folder, and the current directory is
            // switched to it. The finally block restores the directory and deletes the folder even
            // when an assertion fails.
            Environment.CurrentDirectory = folder;
            try
            {
                Install("8.5");
                Assert.Equal(new[] { "Lordero LiveSync - Host file hacked" }, Click("LiveSyncStart"));
                Assert.False(Open());
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AboutShowsTheVersionsAndANewerPlugin()
        {
            Install("8.5.1");
            Registry.CurrentUser.CreateSubKey(PluginVersions).SetValue("LiveSyncForRevit", "99.0");
            var lines = new List<string>();
            // The look callback collects the text of every control inside the form's first
            // control, and the About box is answered OK.
            Assert.Equal(new[] { "About Lordero LiveSync" }, Click("About", DialogResult.OK, form => lines.AddRange(form.Controls[0].Controls.Cast<Control>().Select(c => c.Text))));
            Assert.Contains("Plugin version: 1.00.0", lines);
            Assert.Contains("Revit version: 2024 (24.0.0.0)", lines);
            Assert.Contains("    Lordero Pro 8.5.1.0", lines);
            // The registered plugin version 99.0 is above the plugin's own 1.00.0, so the
            // newer-version line must appear. The install version 8.5.1 must be shown padded to
            // 8.5.1.0.
            Assert.Contains("A newer version of the plugin is available.", lines);
        }
    }
}
