// The example host: Revit's part for the add-in and no more. It reads the .addin manifest, loads
// the add-in and starts it, opens a small model built here, runs the ribbon's buttons the way
// Revit does and raises Revit's events; after each step it prints what a Lordero reader finds on
// the connection (README).
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using LiveSyncAPI;
using Microsoft.Win32;
using View = Autodesk.Revit.DB.View;

// A Lordero install, as its installer registers it (removed again at the end).
const string install = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RevitHost-Lordero";
using (RegistryKey key = Registry.LocalMachine.CreateSubKey(install))
{
    key.SetValue("DisplayName", "Lordero Pro");
    key.SetValue("DisplayVersion", "8.5.0");
    key.SetValue("InstallLocation", "/nonexistent/lordero/");
}

// The model: a brick wall and a glass pane, two 3D views and a plan.
var doc = new Document("House", Path.Combine(Path.GetTempPath(), "House.rvt"));
ElementId brick = Material.Create(doc, "Brick"), glass = Material.Create(doc, "Glass");
((Material)doc.GetElement(glass)).Transparency = 70;
AddBox(brick, new XYZ(0, 0, 0), new XYZ(20, 1, 10));
AddBox(glass, new XYZ(5, -0.2, 3), new XYZ(9, -0.1, 7));
var views = new Dictionary<string, View>
{
    ["3d"] = AddView3D("{3D}", new XYZ(10, -40, 5), XYZ.BasisY),
    ["back"] = AddView3D("Back", new XYZ(10, 40, 5), -XYZ.BasisY),
    ["plan"] = doc.AddElement(new View { Name = "Level 1", ViewType = ViewType.FloorPlan }),
};
doc.ActiveView = views["3d"];

// Revit starts the add-in named in the manifest.
string folder = AppDomain.CurrentDomain.BaseDirectory;
XElement addIn = XDocument.Load(Path.Combine(folder, "RevitExporter.addin")).Root.Element("AddIn");
Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
var plugin = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
var uiApp = new UIApplication(doc.Application);
var uiCtrl = new UIControlledApplication(uiApp);
uiApp.LoadedApplications.Append(plugin);
Console.WriteLine("OnStartup: " + plugin.OnStartup(uiCtrl));
UIDocument uiDoc = uiApp.ActivateDocument(doc);
List<PushButton> buttons = uiApp.RibbonTabNames.SelectMany(tab => uiApp.GetRibbonPanels(tab)).SelectMany(panel => panel.GetItems()).OfType<PushButton>().ToList();

// Nobody can answer a box here: each one is printed and answered Cancel.
var answer = new System.Windows.Forms.Timer { Interval = 100 };
answer.Tick += (s, e) =>
{
    foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList())
    {
        Console.WriteLine("  box: " + string.Join(" | ", Texts(form).Where(t => t != "")));
        form.DialogResult = DialogResult.Cancel;
    }
};
answer.Start();

var reader = new LiveConnection();
int added = 0;
Console.WriteLine("Type a button's number, add (a wall), orbit (moves the camera), view 3d|back|plan, close, quit.");
for (string line = ""; line != "quit" && line != null; line = Console.ReadLine()?.Trim().ToLowerInvariant())
{
    if (int.TryParse(line, out int number) && number >= 1 && number <= buttons.Count)
    {
        PushButton button = buttons[number - 1];
        // Revit runs a button only while it is enabled, creating the class it names, and reports
        // a command that throws.
        if (button.Enabled)
        {
            try
            {
                var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
                string message = "";
                Console.WriteLine(button.ItemText + ": " + command.Execute(new ExternalCommandData { Application = uiApp, View = doc.ActiveView }, ref message, new ElementSet()));
            }
            catch (Exception ex)
            {
                Console.WriteLine(button.ItemText + " failed: " + ex.Message);
            }
        }
        else
        {
            Console.WriteLine(button.ItemText + " is off.");
        }
    }
    else if (line == "add")
    {
        added++;
        Element wall = AddBox(brick, new XYZ(0, 3 * added, 0), new XYZ(20, 3 * added + 1, 10));
        doc.Application.RaiseDocumentChanged(new DocumentChangedEventArgs(doc, new List<ElementId> { wall.Id }, new List<ElementId>(), new List<ElementId>()));
    }
    else if (line == "orbit" && doc.ActiveView is View3D view3D)
    {
        ViewOrientation3D orientation = view3D.GetOrientation();
        view3D.SetOrientation(new ViewOrientation3D(orientation.EyePosition + new XYZ(5, 0, 0), orientation.UpDirection, orientation.ForwardDirection));
    }
    else if (line.StartsWith("view ") && views.TryGetValue(line.Substring(5), out View view))
    {
        uiDoc.ActiveView = view;
    }
    else if (line == "close")
    {
        doc.Close(false);
    }

    // Revit idles after each step.
    uiApp.RaiseIdling();
    Console.WriteLine("Ribbon: " + string.Join(", ", buttons.Select((b, i) => (i + 1) + " " + b.ItemText + (b.Enabled ? "" : " (off)"))));
    reader.Close();
    if (reader.Open(doc.PathName.Replace("/", "\\").Replace(".rvt", ".dae")) != 0)
    {
        Console.WriteLine("  Lordero finds no connection.");
        continue;
    }
    foreach (BlockSurface surface in reader.GetBlocks<BlockSurface>((uint)BlockType.surface))
    {
        var geometry = new Geometry(reader.OpenBuffer(surface.GeometryBufferId));
        geometry.Init();
        Console.WriteLine($"  surface {surface.Name}: {geometry.PointCount} points, {geometry.IndexCount / 3} triangles, opacity {surface.Opacity}");
    }
    BlockView camera = reader.GetBlocks<BlockView>((uint)BlockType.viewSync).First();
    Console.WriteLine($"  camera: sync {camera.SyncEnabled}, view {camera.Name}, at ({string.Join(", ", camera.Pos)})");
}

reader.Close();
plugin.OnShutdown(uiCtrl);
Registry.LocalMachine.DeleteSubKeyTree(install, false);

// A box from min to max of one material: eight corners, twelve triangles.
Element AddBox(ElementId material, XYZ min, XYZ max)
{
    var corners = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)).ToList();
    int[] f = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
    var facets = Enumerable.Range(0, 12).Select(i => new PolymeshFacet(f[3 * i], f[3 * i + 1], f[3 * i + 2])).ToList();
    XYZ center = (min + max) / 2;
    var element = new Element { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) };
    element.AddGeometry(new Solid(new Face(material, new PolymeshTopology(corners, facets, corners.Select(c => (c - center).Normalize()).ToList(), null, DistributionOfNormals.AtEachPoint))));
    return doc.AddElement(element);
}

View3D AddView3D(string name, XYZ eye, XYZ forward)
{
    var view = doc.AddElement(new View3D { Name = name, IsPerspective = true, CameraInfo = new CameraInfo(true, 2, 2, 2, 0, 0) });
    view.SetOrientation(new ViewOrientation3D(eye, XYZ.BasisZ, forward));
    return view;
}

static IEnumerable<string> Texts(Control control) => new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));
