/*
 * Builds a small Revit model in memory through TestModel, starts a RevitLiveDocument on it and
 * checks what arrives through a reader LiveConnection opened on the same channel: surfaces,
 * geometry, stats and the camera block. xUnit makes a new instance per test, so the constructor is
 * the shared setup and every test starts with that model already streamed. Surfaces and Bounds
 * turn the reader's blocks into name-keyed geometry and bounds in metres. The tests then edit the
 * document and call Update, PauseResume, SyncCameraPosition or Stop, and read the channel again.
 */
using System.Numerics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using ElraLor.LiveSync.Revit.LiveSync;
using LiveSyncAPI;
using Xunit;

namespace RevitExporter.Tests
{
    /// <summary>
    /// A model streamed with RevitLiveDocument and read back as Lordero would, with a second
    /// LiveConnection opened on the channel.
    /// </summary>
    public class LiveSyncTests : IDisposable
    {
        /// <summary>
        /// Subclassed only to set LocalizedDecalName, which the constructor sets to "Decal", the
        /// same text as the decal type's FamilyName.
        /// </summary>
        class Plugin : LorderoPlugin
        {
            public static void SetDecalName(string name) => LocalizedDecalName = name;
        }

        /// <summary>
        /// A per-instance temp folder for the Revit.ini and texture written below; Dispose deletes
        /// it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "livesync-" + Guid.NewGuid().ToString("N"));
        readonly Document doc = TestModel.NewDocument("house");
        readonly Document linkDoc = TestModel.NewDocument("site");
        readonly View3D view;
        readonly ElementId brick, steel;
        readonly Element wall2, window, beam;
        readonly RevitLiveDocument live = new RevitLiveDocument();
        readonly LiveConnection reader = new LiveConnection();

        /// <summary>
        /// Two brick walls, a mirrored glass window, a linked model with a brick wall, a link whose
        /// model is not loaded, a steel beam and a decal. The brick texture is found through Revit.ini.
        /// </summary>
        public LiveSyncTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "textures"));
            File.WriteAllText(Path.Combine(folder, "textures", "brick.png"), "");
            // Two search folders joined by '|'. The first does not exist, so the texture is found
            // only if the lookup carries on to the second entry. The png is empty because only its
            // path is checked.
            File.WriteAllText(Path.Combine(folder, "Revit.ini"), "[Directories]\r\nAdditionalRenderAppearancePaths=" + Path.Combine(folder, "none") + "|" + Path.Combine(folder, "textures") + "\r\n");
            LorderoPlugin.RevitIniPath = Path.Combine(folder, "Revit.ini");
            Plugin.SetDecalName("Decal");

            view = (View3D)doc.ActiveView;
            brick = Material.Create(doc, "Brick");
            var bitmap = new Asset("UnifiedBitmapSchema");
            // The folders in this bitmap path do not exist; the test expects the block's texture
            // path to be the brick.png in the Revit.ini folders.
            bitmap.AddProperty(new AssetPropertyString("unifiedbitmap_Bitmap", "1/Mats/brick.png"));
            var appearance = new Asset("GenericSchema");
            appearance.AddProperty(new AssetPropertyDoubleArray4d("generic_diffuse", 1, 1, 1, 1)).ConnectAsset(bitmap);
            var brickMaterial = (Material)doc.GetElement(brick);
            // Stored as 200, 100, 50; the streamed block reads 0x3264C8, which is 50, 100, 200
            // from the high byte to the low.
            brickMaterial.Color = new Color(200, 100, 50);
            brickMaterial.AppearanceAssetId = AppearanceAssetElement.Create(doc, "Brick", appearance).Id;
            // The next line sets Transparency 80, which reads back as opacity 0.2.
            ElementId glass = Material.Create(doc, "Window Glass");
            ((Material)doc.GetElement(glass)).Transparency = 80;
            steel = Material.Create(doc, "Steel");

            TestModel.AddBox(doc, new Wall(), BuiltInCategory.OST_Walls, brick, new XYZ(0, 0, 0), new XYZ(10, 1, 10));
            wall2 = TestModel.AddBox(doc, new Wall(), BuiltInCategory.OST_Walls, brick, new XYZ(20, 0, 0), new XYZ(30, 1, 10));
            var symbol = TestModel.AddBox(doc, new FamilySymbol { Name = "W1" }, BuiltInCategory.OST_Windows, glass, XYZ.Zero, new XYZ(2, 0.2, 2));
            // Translation (4, 0.4, 3) with the X axis flipped gives a mirrored transform, so the 2
            // ft window box spans x 2 to 4 ft.
            Transform mirrored = Transform.CreateTranslation(new XYZ(4, 0.4, 3));
            mirrored.BasisX = new XYZ(-1, 0, 0);
            window = doc.AddElement(new FamilyInstance(symbol, mirrored) { Category = symbol.Category });

            TestModel.AddBox(linkDoc, new Wall(), BuiltInCategory.OST_Walls, Material.Create(linkDoc, "Brick"), new XYZ(0, 10, 0), new XYZ(10, 11, 10));
            // The link is moved 5 ft along Y, which puts its wall at y 15 to 16 ft.
            doc.AddElement(new RevitLinkInstance(linkDoc, Transform.CreateTranslation(new XYZ(0, 5, 0))));
            // A link whose document is null; Start must still succeed with it in the model.
            doc.AddElement(new RevitLinkInstance(null, Transform.Identity));
            beam = TestModel.AddBox(doc, new Element(), BuiltInCategory.OST_StructuralFraming, steel, new XYZ(0, 0, 10), new XYZ(30, 1, 11));

            var decalType = doc.AddElement(new ElementType { Name = "Logo", FamilyName = "Decal" });
            var decal = new Element();
            decal.ChangeTypeId(decalType.Id);
            // A 2 by 2 ft square at y = -0.1, just in front of the first wall, drawn as a closed
            // loop of four lines.
            XYZ[] corners = { new XYZ(5, -0.1, 2), new XYZ(7, -0.1, 2), new XYZ(7, -0.1, 4), new XYZ(5, -0.1, 4) };
            for (int i = 0; i < 4; i++)
                decal.AddGeometry(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            doc.AddElement(decal);

            // The whole model is streamed before any test runs; the reader opens it by the derived
            // connection name.
            Assert.True(live.Start(doc, new OptionsLive()));
            Assert.Equal(0, reader.Open(ConnectionName));
        }

        public void Dispose()
        {
            reader.Dispose();
            live.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The document path with '/' turned to '\' and ".rvt" replaced by ".dae"; both Replace
        /// calls are case-sensitive.
        /// </summary>
        string ConnectionName => doc.PathName.Replace("/", "\\").Replace(".rvt", ".dae");

        Dictionary<string, (BlockSurface Block, Geometry Geometry)> Surfaces()
        {
            // ToDictionary throws on a repeated name, so this helper only works while same-named
            // materials are merged into one surface.
            return reader.GetBlocks<BlockSurface>((uint)BlockType.surface).ToDictionary(b => b.Name, b =>
            {
                var geometry = new Geometry(reader.OpenBuffer(b.GeometryBufferId));
                geometry.Init();
                return (b, geometry);
            });
        }

        static (uint, uint) Counts((BlockSurface, Geometry Geometry) surface) => (surface.Geometry.PointCount, surface.Geometry.IndexCount);

        /// <summary>
        /// The least (or greatest) x, y and z of the surface's points, in metres.
        /// </summary>
        static double[] Bounds((BlockSurface, Geometry Geometry) surface, Func<IEnumerable<float>, float> pick)
        {
            float[] points = surface.Geometry.GetPoints();
            // Coordinate k of each point is every third float starting at k; each result is
            // rounded to 4 decimals so that feet converted to metres compare exactly.
            return Enumerable.Range(0, 3).Select(k => Math.Round(pick(points.Where((p, i) => i % 3 == k)), 4)).ToArray();
        }

        [Fact]
        public void StartStreamsOneWeldedSurfacePerMaterial()
        {
            var surfaces = Surfaces();
            Assert.Equal(new[] { "Brick", "Logo", "Steel", "Window Glass" }, surfaces.Keys.OrderBy(k => k));
            // 24 welded points and 36 indices a box; the linked brick wall merges by name.
            var brickSurface = surfaces["Brick"];
            // Brick holds 3 boxes (the two walls and the linked wall): 3 × 24 = 72 points and 3 ×
            // 36 = 108 indices.
            Assert.Equal((0x3264C8u, 1f, 0u, Path.Combine(folder, "textures", "brick.png"), 72u, 108u),
                (brickSurface.Block.Color, brickSurface.Block.Opacity, brickSurface.Block.SurfaceType, brickSurface.Block.ColorTexturePath, brickSurface.Geometry.PointCount, brickSurface.Geometry.IndexCount));
            var glassSurface = surfaces["Window Glass"];
            // Glass has opacity 0.2 from transparency 80, surface type 1 where brick has 0, and an
            // empty texture path.
            Assert.Equal((0.2f, 1u, "", 24u, 36u), (glassSurface.Block.Opacity, glassSurface.Block.SurfaceType, glassSurface.Block.ColorTexturePath, glassSurface.Geometry.PointCount, glassSurface.Geometry.IndexCount));
            Assert.Equal((24u, 36u), Counts(surfaces["Steel"]));
            // The decal is double-sided: its 4 corners and 2 triangles twice.
            Assert.Equal((0xFFFFFFu, 8u, 12u), (surfaces["Logo"].Block.Color, surfaces["Logo"].Geometry.PointCount, surfaces["Logo"].Geometry.IndexCount));

            // Metres, with Y up: the camera's frame.
            Assert.Equal(new[] { 9.144, 3.048, 4.8768 }, Bounds(brickSurface, Enumerable.Max));
            // Brick max traced: x 30 ft = 9.144 m from the second wall, y from Revit z 10 ft =
            // 3.048, z from Revit y 16 ft of the moved link = 4.8768. Glass min: x 2 ft = 0.6096,
            // y from Revit z 3 ft = 0.9144, z from Revit y 0.4 ft ≈ 0.1219.
            Assert.Equal(new[] { 0.6096, 0.9144, 0.1219 }, Bounds(glassSurface, Enumerable.Min));
            // Every triangle faces the way its normals point, through the axis swap, the mirrored
            // window and the decal's back faces.
            foreach (var (_, geometry) in surfaces.Values)
            {
                float[] p = geometry.GetPoints(), n = geometry.GetNormals();
                int[] t = geometry.GetIndices();
                Vector3 At(float[] a, int index) => new Vector3(a[3 * index], a[3 * index + 1], a[3 * index + 2]);
                for (int i = 0; i < t.Length; i += 3)
                    Assert.True(Vector3.Dot(Vector3.Cross(At(p, t[i + 1]) - At(p, t[i]), At(p, t[i + 2]) - At(p, t[i])), At(n, t[i])) > 0);
            }

            string stats = "";
            reader.GetStatsString(ref stats);
            // The keys must appear in exactly this order; vertexCount is a fixed number for this
            // model, while the CRC and time only have to be digits.
            Assert.Matches("^\\{\"toolName\":\"Revit\",\"toolVersion\":\"[^\"]*\",\"format\":\"LS\",\"pluginVersion\":\"[^\"]+\",\"fileNameCrc\":\\d+,\"vertexCount\":180,\"time\":\\d+,\"cameraSync\":1\\}$", stats);
            Assert.Contains(ConnectionName, reader.GetActiveConnections());
        }

        [Fact]
        public void UpdateAppliesMovedDeletedAddedRecolouredAndHiddenElements()
        {
            // Kept so the test can show that the data timestamp rises after the update.
            uint dataTimeStamp = reader.DataTimeStamp;
            ElementTransformUtils.MoveElement(doc, window.Id, new XYZ(1, 0, 0));
            doc.Delete(wall2.Id);
            var wall3 = TestModel.AddBox(doc, new Wall(), BuiltInCategory.OST_Walls, steel, new XYZ(40, 0, 0), new XYZ(41, 1, 1));
            ((Material)doc.GetElement(brick)).Color = new Color(10, 20, 30);
            view.HideElements(new[] { beam.Id });
            // The first array holds added ids, the second deleted ids and the third changed ids:
            // the moved window, the recoloured material and the view whose hidden set changed.
            live.Update(new[] { wall3.Id }, new[] { wall2.Id }, new[] { window.Id, brick, view.Id });

            var surfaces = Surfaces();
            // Without the second wall, brick is 2 boxes = 48 points and 72 indices; the new colour
            // 10, 20, 30 reads back as 0x1E140A.
            Assert.Equal((0x1E140Au, 48u, 72u), (surfaces["Brick"].Block.Color, surfaces["Brick"].Geometry.PointCount, surfaces["Brick"].Geometry.IndexCount));
            // The window moved 1 ft, so its min x is 3 ft = 0.9144 m.
            Assert.Equal(0.9144, Bounds(surfaces["Window Glass"], Enumerable.Min)[0]);
            // The hidden beam left the steel surface, the new wall joined it.
            Assert.Equal(new[] { 12.192, 0.0, 0.0 }, Bounds(surfaces["Steel"], Enumerable.Min));
            // Steel now holds only the new wall, starting at x 40 ft = 12.192 m: one box, so 24
            // points and 36 indices.
            Assert.Equal((24u, 36u), Counts(surfaces["Steel"]));
            // The transaction let go of the lock and marked the data changed.
            Assert.Equal((0u, 1u), (reader.GetHeader().Busy, reader.GetStatus(1)));
            Assert.True(reader.DataTimeStamp > dataTimeStamp);

            // A deleted id that is a material takes its surface off the channel.
            live.Update(null, new[] { steel }, null);
            Assert.DoesNotContain("Steel", Surfaces().Keys);
        }

        [Fact]
        public void ChangedSectionBoxRebuildsTheWholeScene()
        {
            // The box spans x -1..12, y -1..2 and z -1..12 ft, which takes in the first wall, the
            // window and part of the beam.
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(12, 2, 12) });
            live.Update(null, null, new[] { view.Id });

            // The second wall and the link lie outside the box.
            var surfaces = Surfaces();
            // One box each is left for brick, glass and steel.
            Assert.Equal((24u, 36u), Counts(surfaces["Brick"]));
            Assert.Equal((24u, 36u), Counts(surfaces["Window Glass"]));
            Assert.Equal((24u, 36u), Counts(surfaces["Steel"]));
        }

        [Fact]
        public void PauseHoldsChangesUntilResume()
        {
            // The first call pauses; calling it again resumes.
            live.PauseResume();
            doc.Delete(wall2.Id);
            live.Update(null, new[] { wall2.Id }, null);
            // Still 72 and 108: the deletion is held rather than applied.
            Assert.Equal((LiveSyncState.Pause, (72u, 108u)), (live.CurrentState, Counts(Surfaces()["Brick"])));

            live.PauseResume();
            // An Update with no arguments after resuming applies what was held, which leaves brick
            // at 48 and 72.
            live.Update();
            Assert.Equal((LiveSyncState.Play, (48u, 72u)), (live.CurrentState, Counts(Surfaces()["Brick"])));
        }

        [Fact]
        public void SyncCameraPositionWritesTheViewBlock()
        {
            // Eye at (10, 20, 5) ft, up along Revit Z, looking along Revit Y.
            view.SetOrientation(new ViewOrientation3D(new XYZ(10, 20, 5), XYZ.BasisZ, XYZ.BasisY));
            live.SyncCameraPosition(view, null);
            BlockView block = Assert.Single(reader.GetBlocks<BlockView>((uint)BlockType.viewSync));
            Assert.Equal((1u, CameraType.perspective, "{3D}", 53.13), (block.SyncEnabled, block.CameraType, block.Name, Math.Round(block.Fov, 2)));
            // Pos traced: x 10 ft = 3.048, y from Revit z 5 ft = 1.524, z from Revit y 20 ft =
            // 6.096; forward Y becomes (0,0,1) and up Z becomes (0,1,0).
            Assert.Equal(new[] { 3.048, 1.524, 6.096, 0, 0, 1, 0, 1, 0 }, block.Pos.Concat(block.Dir).Concat(block.Up).Select(v => Math.Round(v, 4)));
            // The look-at matrix must be filled in, not left as 16 zeros.
            Assert.NotEqual(new float[16], block.LookAt);

            view.IsPerspective = false;
            live.SyncCameraPosition(view, null);
            // The block object read earlier shows the orthographic values, so it reflects the
            // channel's current contents.
            Assert.Equal((CameraType.orthographic, 0f, 1500f), (block.CameraType, block.Near, block.Far));

            live.StopCameraSync();
            // Stopping camera sync clears SyncEnabled on the same block.
            Assert.Equal(0u, block.SyncEnabled);
        }

        [Fact]
        public void StopRemovesTheConnection()
        {
            live.Stop();
            Assert.Equal(LiveSyncState.Stop, live.CurrentState);
            // The reader stays open, yet after Stop it sees no surfaces and the name is gone from
            // the active list.
            Assert.Empty(reader.GetBlocks<BlockSurface>((uint)BlockType.surface));
            Assert.DoesNotContain(ConnectionName, reader.GetActiveConnections());
        }

        [Fact]
        public void LinkedAndIfcMaterialsMergeByNameOnlyWhenAsked()
        {
            var options = new OptionsLive { MergeLinkedMaterials = false, MergeIfcMaterials = true };
            // Options are passed only to Start, so each count stops the stream, restarts it with
            // the options and reopens the reader.
            int BrickSurfaces()
            {
                reader.Close();
                live.Stop();
                Assert.True(live.Start(doc, options));
                reader.Open(ConnectionName);
                return reader.GetBlocks<BlockSurface>((uint)BlockType.surface).Count(b => b.Name == "Brick");
            }

            // With linked merging off, the host's Brick and the link's Brick stay as two surfaces.
            Assert.Equal(2, BrickSurfaces());
            // A link path ending in ".ifc.RVT" makes it an IFC link, so MergeIfcMaterials merges
            // its Brick back into one surface.
            linkDoc.PathName = Path.Combine(folder, "site.ifc.RVT");
            Assert.Equal(1, BrickSurfaces());
        }
    }
}
