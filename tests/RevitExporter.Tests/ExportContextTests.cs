/*
 * Checks two export contexts, ExportContextVisibility and ExportContextMaterials, by running
 * CustomExporter over the 3D view of a small host model that the nested Model class builds fresh
 * for each test. Model gives each element a unit square at its own X offset, paints one wall's
 * face, and places a link instance 10 feet along Y. The single-run tests read IsElementVisible or
 * AffectedElements after one export. The other two reuse one context for a second export after
 * changing the view or the input, so they fail if a context carries answers over from its earlier
 * run.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace RevitExporter.Tests
{
    public class ExportContextTests
    {
        /// <summary>
        /// A host model with a hidden wall, a wall, a painted wall, a glass wall, a chair whose
        /// faces take the furniture category's material, and a link.
        /// </summary>
        sealed class Model
        {
            public readonly Document Doc = new Document("Host", "C:\\Models\\Host.rvt");
            public readonly Document Link = new Document("Linked", "C:\\Models\\Linked.rvt");
            public readonly View3D View;
            public readonly Element Hidden, Wall, Painted, Glass, LinkInstance;
            public readonly FamilyInstance Chair;
            public readonly ElementId Brick;

            public Model()
            {
                // The test keeps no handle on this wall; it belongs to the linked document and
                // reaches the host's view only through LinkInstance.
                Add(Link, new Wall(), BuiltInCategory.OST_Walls, null, 0);
                // Hidden gets a face with no material at x 0; the constructor's last line hides it
                // in the view, so it is the one host wall the first visibility test expects to be
                // invisible.
                Hidden = Add(Doc, new Wall(), BuiltInCategory.OST_Walls, null, 0);
                Brick = Material.Create(Doc, "Brick");
                ElementId glass = Material.Create(Doc, "Glass");
                Wall = Add(Doc, new Wall(), BuiltInCategory.OST_Walls, Brick, 1);
                Painted = Add(Doc, new Wall(), BuiltInCategory.OST_Walls, glass, 2);
                // Paints the first face of Painted's only solid with Brick, so a wall whose own
                // material is glass still shows brick, and the materials test expects it among the
                // Brick elements.
                Doc.Paint(Painted.Id, Painted.get_Geometry(new Options()).OfType<Solid>().First().Faces.get_Item(0), Brick);
                // Glass shows nothing but glass, so it is the wall the materials test expects to
                // stay out of the Brick result.
                Glass = Add(Doc, new Wall(), BuiltInCategory.OST_Walls, glass, 3);
                // The chair type gets the face at x 0 with no material of its own; the next line
                // then gives the furniture category the Brick material.
                var chair = Add(Doc, new FamilySymbol(), BuiltInCategory.OST_Furniture, null, 0);
                Category.GetCategory(Doc, BuiltInCategory.OST_Furniture).Material = (Material)Doc.GetElement(Brick);
                // x -1 gives the instance no face of its own; what it shows comes from its type,
                // moved 5 feet along X.
                Chair = Add(Doc, new FamilyInstance(chair, Transform.CreateTranslation(new XYZ(5, 0, 0))), BuiltInCategory.OST_Furniture, null, -1);
                // The link is added without Add, so no category is set on it here and it gets no
                // face of its own.
                LinkInstance = Doc.AddElement(new RevitLinkInstance(Link, Transform.CreateTranslation(new XYZ(0, 10, 0))));
                View = Doc.AddElement(new View3D { Name = "{3D}" });
                // Hidden is hidden only in this view;
                // VisibilityRerunForgetsWhatTheViewNoLongerShows unhides it again.
                View.HideElements(new List<ElementId> { Hidden.Id });
            }

            /// <summary>
            /// Adds the element with one square face of the material at x (none when x is -1).
            /// </summary>
            static T Add<T>(Document doc, T element, BuiltInCategory category, ElementId material, double x) where T : Element
            {
                // The category is assigned after AddElement, so it replaces whatever category the
                // element holds once added.
                doc.AddElement(element);
                element.Category = Category.GetCategory(doc, category);
                if (x >= 0)
                {
                    // For x 2 the corners are (2, 0, 0), (3, 0, 0), (3, 0, 1) and (2, 0, 1): a
                    // unit square in the plane y = 0.
                    var points = new List<XYZ> { new XYZ(x, 0, 0), new XYZ(x + 1, 0, 0), new XYZ(x + 1, 0, 1), new XYZ(x, 0, 1) };
                    // The two triangles 0-1-2 and 0-2-3 split the square along its diagonal from
                    // corner 0 to corner 2.
                    var facets = new List<PolymeshFacet> { new PolymeshFacet(0, 1, 2), new PolymeshFacet(0, 2, 3) };
                    // One normal, +Y, serves the whole face, as DistributionOfNormals.OnePerFace
                    // asks.
                    element.AddGeometry(new Solid(new Face(material, new PolymeshTopology(points, facets, new List<XYZ> { XYZ.BasisY }, null, DistributionOfNormals.OnePerFace))));
                }
                return element;
            }

            /// <summary>
            /// Exports the view the way RevitLiveDocument runs its visibility and materials passes.
            /// </summary>
            public void Export(IExportContext context)
            {
                var exporter = new CustomExporter(Doc, context);
                exporter.IncludeGeometricObjects = false;
                exporter.ShouldStopOnError = false;
                // Only the view's id is passed, so the contexts see what that one 3D view shows.
                exporter.Export(new List<ElementId>() { View.Id });
            }
        }

        [Fact]
        public void VisibilityKnowsWhatTheViewShows()
        {
            var model = new Model();
            var context = new ExportContextVisibility(model.Doc);
            model.Export(context);

            Assert.True(context.IsElementVisible(model.Wall));
            // The chair has no face of its own; it counts as visible through the geometry of its
            // type.
            Assert.True(context.IsElementVisible(model.Chair));
            // The link instance itself is visible, though the wall it shows belongs to the linked
            // document.
            Assert.True(context.IsElementVisible(model.LinkInstance));
            Assert.False(context.IsElementVisible(model.Hidden));
        }

        [Fact]
        public void VisibilityRerunForgetsWhatTheViewNoLongerShows()
        {
            var model = new Model();
            var context = new ExportContextVisibility(model.Doc);
            model.Export(context);
            // Wall and Hidden swap state in the same view, and the same context exports again.
            model.View.HideElements(new List<ElementId> { model.Wall.Id });
            model.View.UnhideElements(new List<ElementId> { model.Hidden.Id });
            model.Export(context);

            // Wall was visible after the first run, so this holds only if the second run drops ids
            // it no longer sees rather than adding to the first run's set.
            Assert.False(context.IsElementVisible(model.Wall));
            Assert.True(context.IsElementVisible(model.Hidden));
        }

        [Fact]
        public void MaterialsFindsTheElementsThatShowAMaterial()
        {
            var model = new Model();
            // AffectedMaterials holds hash codes of material ids, not ElementIds, so Brick goes in
            // as Brick.GetHashCode().
            var context = new ExportContextMaterials(model.Doc) { AffectedMaterials = { model.Brick.GetHashCode() } };
            model.Export(context);

            // The wall by its own material, the painted wall by its paint, the chair by the material
            // its geometry shows inside the instance.
            Assert.Equal(new[] { model.Wall.Id, model.Painted.Id, model.Chair.Id }.OrderBy(id => id.Value), context.AffectedElements.OrderBy(id => id.Value));
        }

        [Fact]
        public void MaterialsWithNoMaterialsStopsAndKeepsNoOldResult()
        {
            var model = new Model();
            var context = new ExportContextMaterials(model.Doc) { AffectedMaterials = { model.Brick.GetHashCode() } };
            model.Export(context);
            // The first export must find something, or the empty result after the rerun would
            // prove nothing.
            Assert.NotEmpty(context.AffectedElements);

            // With no material left to look for, the next export must leave AffectedElements empty
            // instead of keeping Wall, Painted and Chair.
            context.AffectedMaterials.Clear();
            model.Export(context);
            Assert.Empty(context.AffectedElements);
        }
    }
}
