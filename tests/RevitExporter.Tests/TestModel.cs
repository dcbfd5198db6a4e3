using Autodesk.Revit.DB;

namespace RevitExporter.Tests
{
    /// <summary>
    /// Small models for the tests, built with the Revit stand-in.
    /// </summary>
    static class TestModel
    {
        /// <summary>
        /// A saved model (its own path) whose active view is a perspective 3D view.
        /// </summary>
        public static Document NewDocument(string title)
        {
            var doc = new Document(title, Path.Combine(Path.GetTempPath(), title + "-" + Guid.NewGuid().ToString("N") + ".rvt"));
            doc.ActiveView = doc.AddElement(new View3D { Name = "{3D}", IsPerspective = true, CameraInfo = new CameraInfo(true, 2, 2, 2, 0, 0) });
            return doc;
        }

        /// <summary>
        /// Gives the element a box from min to max of one material and puts it in the model.
        /// </summary>
        public static T AddBox<T>(Document doc, T element, BuiltInCategory category, ElementId materialId, XYZ min, XYZ max) where T : Element
        {
            element.Category = Category.GetCategory(doc, category);
            element.AddGeometry(Box(materialId, min, max));
            return doc.AddElement(element);
        }

        /// <summary>
        /// Six faces of four points and two triangles each, counter-clockwise seen from outside,
        /// with one normal per face.
        /// </summary>
        public static Solid Box(ElementId materialId, XYZ min, XYZ max)
        {
            var faces = new List<Face>();
            for (int a = 0; a < 3; a++)
            {
                int u = (a + 1) % 3, v = (a + 2) % 3;
                foreach (int side in new[] { -1, 1 })
                {
                    List<XYZ> corners = new[] { (0, 0), (1, 0), (1, 1), (0, 1) }
                        .Select(c => Point(a, side > 0 ? max[a] : min[a], u, c.Item1 == 0 ? min[u] : max[u], v, c.Item2 == 0 ? min[v] : max[v])).ToList();
                    if (side < 0)
                        corners.Reverse();
                    faces.Add(new Face(materialId, new PolymeshTopology(corners, [new PolymeshFacet(0, 1, 2), new PolymeshFacet(0, 2, 3)],
                        [Point(a, side, u, 0, v, 0)], null, DistributionOfNormals.OnePerFace)));
                }
            }
            return new Solid(faces.ToArray());
        }

        static XYZ Point(int a, double valueA, int u, double valueU, int v, double valueV)
        {
            var c = new double[3];
            c[a] = valueA;
            c[u] = valueU;
            c[v] = valueV;
            return new XYZ(c[0], c[1], c[2]);
        }
    }
}
