/*
 * Tests the COLLADA export end to end. The constructor builds a document with a brick wall
 * textured from a PNG in a per-test temp folder, a steel structural beam and a glass lamp instance
 * with a light. Export runs CommandExport.ExportView3D on the active view while Answer's Windows
 * Forms timer clicks through the dialogs, then loads model.dae so the tests can query it in the
 * COLLADA namespace. One test drives ExportContextExport directly over two passes, and the theory
 * round-trips stored options through a RegistryProvider and both exporter dialogs.
 */
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using ElraLor.Abstractions.Registry;
using ElraLor.LiveSync.Revit;
using ElraLor.LiveSync.Revit.Dialogs;
using Xunit;

namespace RevitExporter.Tests
{
    /// <summary>
    /// The COLLADA export of a small model, and the dialogs that choose its options.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Every COLLADA element is looked up in this namespace; a bare name finds nothing.
        /// </summary>
        static readonly XNamespace C = "http://www.collada.org/2005/11/COLLADASchema";
        /// <summary>
        /// A fresh folder under the temp path, named with a GUID in "N" form (32 hex digits, no
        /// hyphens); Dispose deletes it with everything in it.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test also gets its own document and
        /// folder.
        /// </summary>
        readonly Document doc = TestModel.NewDocument("house");
        /// <summary>
        /// Titles of forms Answer did not expect; Export fails the test if any were seen.
        /// </summary>
        readonly List<string> boxes = new List<string>();

        /// <summary>
        /// A wall of textured brick, a steel beam (structural) and a glass lamp: a family instance,
        /// 5 feet along X, with a light.
        /// </summary>
        public ExportTests()
        {
            // Three bytes, not a real image: the tests only check that they reach the output
            // unchanged, either copied beside the file or embedded as "0102AB".
            File.WriteAllBytes(Path.Combine(folder, "brick.png"), new byte[] { 1, 2, 0xAB });
            ElementId brick = Material.Create(doc, "Brick");
            // The bitmap is connected to the generic_diffuse colour of the appearance, which is
            // how the Brick material's effect gets its texture.
            var bitmap = new Asset("UnifiedBitmapSchema");
            bitmap.AddProperty(new AssetPropertyString("unifiedbitmap_Bitmap", Path.Combine(folder, "brick.png")));
            var appearance = new Asset("GenericSchema");
            appearance.AddProperty(new AssetPropertyDoubleArray4d("generic_diffuse", 1, 1, 1, 1)).ConnectAsset(bitmap);
            ((Material)doc.GetElement(brick)).AppearanceAssetId = AppearanceAssetElement.Create(doc, "Brick", appearance).Id;
            ElementId glass = Material.Create(doc, "Glass");
            ((Material)doc.GetElement(glass)).Transparency = 80;

            // A box 10 by 1 by 10 feet, starting at the origin.
            TestModel.AddBox(doc, new Wall { Name = "Wall" }, BuiltInCategory.OST_Walls, brick, XYZ.Zero, new XYZ(10, 1, 10));
            // The beam sits on top of the wall, from z 10 to 11; its structural framing category
            // keeps it out of the first pass in StructuralElementsArriveOnlyInTheSolidsPass.
            TestModel.AddBox(doc, new Element { Name = "Beam" }, BuiltInCategory.OST_StructuralFraming, Material.Create(doc, "Steel"), new XYZ(0, 0, 10), new XYZ(10, 1, 11));
            // The lamp type is a 1-foot cube of glass with its light 1 foot up the Z axis; only
            // the instance on the next line places it in the model.
            var lamp = TestModel.AddBox(doc, new FamilySymbol { Name = "Lamp", LightTransform = Transform.CreateTranslation(new XYZ(0, 0, 1)) }, BuiltInCategory.OST_LightingFixtures, glass, XYZ.Zero, new XYZ(1, 1, 1));
            // Placed 5 feet along X, the instance gives the marker a translation of 1.524 m (5 ×
            // 0.3048).
            doc.AddElement(new FamilyInstance(lamp, Transform.CreateTranslation(new XYZ(5, 0, 0))) { Name = "Lamp", Category = lamp.Category });
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs run while a timer answers what it shows: the exporter dialog with Export or Cancel,
        /// its file dialog with Save; any other box is noted in boxes and closed. After five
        /// seconds it closes whatever is open.
        /// </summary>
        T Answer<T>(Func<T> run, bool export = true)
        {
            // A Windows Forms timer ticks through the thread's message loop, so it fires while run
            // shows a modal dialog on this thread, and its handler can work on the forms directly.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // ticks grows by one for each open form on each tick, so the limit of 100 means 5
            // seconds (100 × 50 ms) only while a single form is open.
            int ticks = 0;
            // answered keeps the exporter dialog from being clicked again on later ticks while it
            // is still open.
            bool answered = false;
            timer.Tick += (s, e) =>
            {
                // The open forms are copied to a list first because closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Past the limit every open form is closed, whatever it is, so a dialog that
                    // never closes ends the run instead of blocking the test.
                    if (++ticks > 100)
                        form.Close();
                    else if (form.Text == "Save as COLLADA file")
                        form.AcceptButton.PerformClick();
                    else if (form is DialogExporter || form is DialogExporterEx)
                    {
                        if (!answered)
                            form.BeginInvoke(new Action((export ? form.AcceptButton : form.CancelButton).PerformClick));
                        answered = true;
                    }
                    else
                    {
                        // Any other form, such as a message box, is recorded by title and closed;
                        // Export then fails on the non-empty list.
                        boxes.Add(form.Text);
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                return run();
            }
            finally
            {
                // Disposing stops the timer, so it cannot answer the dialogs of a later run.
                timer.Dispose();
            }
        }

        /// <summary>
        /// Exports the active view with the options to model.dae and reads the file back.
        /// </summary>
        XElement Export(OptionsExporter options)
        {
            // The path and view are set here, overwriting whatever the caller's options held.
            options.FilePath = Path.Combine(folder, "model.dae");
            options.MainView3D = (View3D)doc.ActiveView;
            // Answer needs a result, so the export lambda returns a dummy 0.
            Answer(() => { new CommandExport().ExportView3D(doc, options); return 0; });
            // A message box during the export fails the test here, before the file is read.
            Assert.Empty(boxes);
            return XDocument.Load(options.FilePath).Root;
        }

        /// <summary>
        /// Descendants searches at any depth, so callers need not know how the document nests.
        /// </summary>
        static IEnumerable<XElement> All(XElement root, string name) => root.Descendants(C + name);

        /// <summary>
        /// Single throws unless the name occurs exactly once.
        /// </summary>
        static string Text(XElement root, string name) => All(root, name).Single().Value;

        /// <summary>
        /// Per element and material one geometry of 12 triangles (a box), in metres with Y up.
        /// </summary>
        static Dictionary<string, XElement> GeometriesByMaterial(XElement root) =>
            All(root, "triangles").Where(t => t.Attribute("material").Value != "material-lorderoNode")
                .ToDictionary(t => All(root, "material").Single(m => m.Attribute("id").Value == t.Attribute("material").Value).Attribute("name").Value, t => t.Parent.Parent);

        [Fact]
        public void ExportView3DWritesTheViewAsCollada()
        {
            // With default options the textures are collected into a folder and the marker nodes
            // and the light are written.
            XElement root = Export(new OptionsExporter());

            // ToDictionary throws on a repeated material name, so this call also asserts one
            // geometry per material; the marker's own triangles are left out by their material id.
            var geometries = GeometriesByMaterial(root);
            Assert.Equal(new[] { "Brick", "Glass", "Steel" }, geometries.Keys.OrderBy(k => k));
            foreach (XElement geometry in geometries.Values)
            {
                Assert.Equal("12", geometry.Descendants(C + "triangles").Single().Attribute("count").Value);
                // A box of 12 triangles has 36 corners: 108 is 36 × 3 values for each of two
                // three-component arrays and 72 is 36 × 2 for the two-component one.
                Assert.Equal(new[] { "108", "108", "72" }, geometry.Descendants(C + "float_array").Select(a => a.Attribute("count").Value));
            }
            Assert.Equal("0.2", All(root, "effect").Single(e => e.Attribute("name").Value == "Glass").Descendants(C + "transparency").Single().Value);

            // Collected: the texture is copied beside the file and named relative to it.
            Assert.Equal("model_textures/brick.png", All(root, "image").Single(i => i.Attribute("id").Value != "thumbnail").Value);
            // The copy sits in a folder named after the output file, model.dae giving
            // model_textures, and holds the source bytes unchanged.
            Assert.Equal(new byte[] { 1, 2, 0xAB }, File.ReadAllBytes(Path.Combine(folder, "model_textures", "brick.png")));
            // The Brick effect refers to the texture exactly once, through the generic_diffuse
            // connection made in the constructor.
            Assert.Single(All(root, "effect").Single(e => e.Attribute("name").Value == "Brick").Descendants(C + "texture"));
            // The thumbnail is the other image element, embedded as data rather than referenced by
            // path.
            Assert.NotEmpty(All(root, "image").Single(i => i.Attribute("id").Value == "thumbnail").Element(C + "data").Value);

            // The lamp's marker and light, at the instance and 1 foot above it.
            XElement marker = All(root, "node").Single(n => n.Attribute("name").Value.Contains("Revit Nr"));
            // The marker node instances the shared lorderoNode geometry, the one
            // GeometriesByMaterial leaves out.
            Assert.Equal("#lorderoNode", marker.Element(C + "instance_geometry").Attribute("url").Value);
            // A row-major 4 × 4 matrix with the translation in the fourth column: 1.524 is the
            // instance's 5 feet along X, in metres.
            Assert.Equal("1 0 0 1.524 0 1 0 0 0 0 1 0 0 0 0 1", marker.Element(C + "matrix").Value);
            Assert.Single(All(root, "light"));
            // The light node adds the type's 1 foot up: Revit's Z, 0.3048 m, appears as Y because
            // the file is Y up.
            Assert.Equal("1 0 0 1.524 0 1 0 0.3048 0 0 1 0 0 0 0 1", All(root, "instance_light").Single().Parent.Element(C + "matrix").Value);
            Assert.Equal("true", Text(root, "flatten_hierarchy"));

            // With default options the file records insertion point 0, no skipping and the view's
            // name.
            Assert.Equal(("0", "false", "{3D}"), (Text(root, "insertion_point"), Text(root, "skip_interior_details"), Text(root, "view_name")));
            Assert.Single(All(root, "revit_version"));
        }

        [Fact]
        public void OptionsLeaveOutInteriorNodesAndLightsAndEmbedTexturesAtTheSurveyPoint()
        {
            // Moves the survey point 10 feet east; only InsertionPoint 1 below makes the export
            // measure from it.
            BasePoint.GetSurveyPoint(doc).get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).Set(10.0);

            // SkipInteriorDetails drops the glass lamp, ExportNodes false drops the markers and
            // their geometry, ExportLights false drops the light, and EmbedTextures writes the
            // texture into the file.
            XElement root = Export(new OptionsExporter { InsertionPoint = 1, SkipInteriorDetails = true, ExportNodes = false, ExportLights = false, EmbedTextures = true });

            var geometries = GeometriesByMaterial(root);
            // Glass is gone because the lamp was its only element.
            Assert.Equal(new[] { "Brick", "Steel" }, geometries.Keys.OrderBy(k => k));
            Assert.Empty(All(root, "light"));
            Assert.DoesNotContain(All(root, "node"), n => n.Attribute("name").Value.Contains("Revit Nr"));
            Assert.DoesNotContain(All(root, "geometry"), g => g.Attribute("id").Value == "lorderoNode");
            // Embedded data is the file's bytes in upper-case hex, so 1, 2 and 0xAB give "0102AB".
            Assert.Equal("0102AB", All(root, "image").Single(i => i.Attribute("id").Value != "thumbnail").Element(C + "data").Value);
            // Embedding writes no copy, so the model_textures folder is never created.
            Assert.False(Directory.Exists(Path.Combine(folder, "model_textures")));
            // The survey point 10 feet east is the origin, so the wall's corners start at X -3.048.
            Assert.Equal(-3.048f, geometries["Brick"].Descendants(C + "float_array").First().Value.Split(' ').Select(float.Parse).Where((v, i) => i % 3 == 0).Min(), 3);
            // The file also records the chosen options, here insertion point 1 and skipping on.
            Assert.Equal(("1", "true"), (Text(root, "insertion_point"), Text(root, "skip_interior_details")));
        }

        [Fact]
        public void StructuralElementsArriveOnlyInTheSolidsPass()
        {
            // The context is driven directly, without CommandExport or dialogs, so both passes can
            // be run by hand with one exporter.
            var options = new OptionsExporter { FilePath = Path.Combine(folder, "model.dae"), MainView3D = (View3D)doc.ActiveView };
            var context = new ExportContextExport(doc, options);
            var exporter = new CustomExporter(doc, context);

            exporter.Export(new List<ElementId> { doc.ActiveView.Id });
            // WriteFile writes to options.FilePath, which is read back after each pass.
            context.WriteFile("");
            // HasSolids must be true after the first pass, whose output still lacks the beam, the
            // one structural element.
            Assert.True(context.HasSolids);
            Assert.Equal(new[] { "Brick", "Glass" }, GeometriesByMaterial(XDocument.Load(options.FilePath).Root).Keys.OrderBy(k => k));

            // The same context and exporter run again, now with IsSolidsPass on.
            context.IsSolidsPass = true;
            exporter.Export(new List<ElementId> { doc.ActiveView.Id });
            context.WriteFile("");
            var geometries = GeometriesByMaterial(XDocument.Load(options.FilePath).Root);
            Assert.Equal(new[] { "Brick", "Glass", "Steel" }, geometries.Keys.OrderBy(k => k));
            // Each material still has one geometry of 12 triangles, so the second file holds each
            // box once, not the first pass's boxes added again.
            Assert.All(geometries.Values, g => Assert.Equal("12", g.Descendants(C + "triangles").Single().Attribute("count").Value));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DialogShowsStoredOptionsAndExportReturnsThemWithThePath(bool extended)
        {
            // The options are stored in this registry object under the configuration's path, and
            // the dialogs read them back from there.
            var registry = new RegistryProvider();
            var configuration = new OptionsConfiguration { RegistryPath = "Software\\ElraLor\\PluginForRevit" };
            // Each stored value differs from what the default export wrote, so a dialog that
            // ignored the registry would fail the checks below.
            new OptionsExporter { InsertionPoint = 1, CollectTextures = false, ExportNodes = false, SkipInteriorDetails = true, EmbedTextures = true, ExportLights = false }.SaveToRegistry(registry, configuration);
            Func<OptionsExporter> show = () => extended
                ? new DialogExporterEx(registry, configuration).InitializeAndShow("model.dae", folder)
                : new DialogExporter(registry, configuration).InitializeAndShow("model.dae", folder);

            // Answer clicks the dialog's accept button and the file dialog's Save button.
            OptionsExporter chosen = Answer(show);

            // The returned path joins the folder and the file name given to InitializeAndShow.
            Assert.Equal(Path.Combine(folder, "model.dae"), chosen.FilePath);
            Assert.Equal((1, false, false), (chosen.InsertionPoint, chosen.CollectTextures, chosen.ExportNodes));
            // Only the extended dialog is checked for the other three options.
            if (extended)
                Assert.Equal((true, true, false), (chosen.SkipInteriorDetails, chosen.EmbedTextures, chosen.ExportLights));
            // A second Answer with export false clicks Cancel, and the dialog then returns null.
            Assert.Null(Answer(show, false));
        }
    }
}
