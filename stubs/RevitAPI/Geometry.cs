// A plain stand-in for Revit's API (Autodesk.Revit.DB geometry): no geometry kernel, the host gives the meshes (README).
namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ() { }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1.0e-9 ? new XYZ(0, 0, 0) : Divide(length);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1.0e-9);

        public bool IsAlmostEqualTo(XYZ source, double tolerance)
        {
            return Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;
        }

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public partial class UV
    {
        public UV() { }

        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }

        public static UV Zero => new UV(0, 0);

        public static UV operator +(UV left, UV right) => new UV(left.U + right.U, left.V + right.V);
        public static UV operator -(UV left, UV right) => new UV(left.U - right.U, left.V - right.V);

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    /// <summary>
    /// An affine map: Origin plus the three basis vectors (columns).
    /// </summary>
    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform CreateTranslation(XYZ vector)
        {
            Transform t = Identity;
            t.Origin = vector;
            return t;
        }

        /// <summary>
        /// Rotation by angle (radians, right-handed) about an axis through the origin.
        /// </summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            XYZ a = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new Transform
            {
                Origin = XYZ.Zero,
                BasisX = new XYZ(t * a.X * a.X + c, t * a.X * a.Y + s * a.Z, t * a.X * a.Z - s * a.Y),
                BasisY = new XYZ(t * a.X * a.Y - s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z + s * a.X),
                BasisZ = new XYZ(t * a.X * a.Z + s * a.Y, t * a.Y * a.Z - s * a.X, t * a.Z * a.Z + c),
            };
        }

        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        /// <summary>
        /// this * right: right is applied first.
        /// </summary>
        public Transform Multiply(Transform right)
        {
            return new Transform
            {
                Origin = OfPoint(right.Origin),
                BasisX = OfVector(right.BasisX),
                BasisY = OfVector(right.BasisY),
                BasisZ = OfVector(right.BasisZ),
            };
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                // Columns are the basis vectors; the inverse of the 3x3 part has the cross
                // products of the columns as rows, divided by the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ), r1 = BasisZ.CrossProduct(BasisX), r2 = BasisX.CrossProduct(BasisY);
                double det = BasisX.DotProduct(r0);
                r0 = r0 / det;
                r1 = r1 / det;
                r2 = r2 / det;
                var inverse = new Transform
                {
                    Origin = XYZ.Zero,
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                };
                inverse.Origin = -inverse.OfVector(Origin);
                return inverse;
            }
        }

        public bool AlmostEqual(Transform right)
        {
            return Origin.IsAlmostEqualTo(right.Origin) && BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY) && BasisZ.IsAlmostEqualTo(right.BasisZ);
        }
    }

    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public enum ViewDetailLevel
    {
        Undefined = 0,
        Coarse = 1,
        Medium = 2,
        Fine = 3,
    }

    public enum Visibility
    {
        Invisible = 0,
        Visible = 1,
        Snappable = 2,
        BackFace = 4,
        ObjectLineInvisible = 8,
        ProjectedLineInvisible = 16,
        SurfacePatternVisible = 32,
        VisibilityMask = 127,
    }

    public enum DistributionOfNormals
    {
        AtEachPoint = 0,
        OnePerFace = 1,
        OnEachFacet = 2,
    }

    public partial class Options
    {
        public Options() { }

        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public partial class GeometryObject
    {
        public Visibility Visibility { get; set; } = Visibility.Visible;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Points of the object in its own coordinates (host part: for bounding boxes).
        /// </summary>
        internal virtual IEnumerable<XYZ> GetPoints() => Enumerable.Empty<XYZ>();
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override IEnumerable<XYZ> GetPoints() => objects.SelectMany(o => o.GetPoints());
    }

    /// <summary>
    /// A symbol's geometry placed by a transform (a family instance's geometry).
    /// </summary>
    public partial class GeometryInstance : GeometryObject
    {
        internal GeometryInstance(Transform transform, ElementType symbol)
        {
            Transform = transform;
            Symbol = symbol;
        }

        public Transform Transform { get; }
        public ElementType Symbol { get; }

        /// <summary>
        /// Only the symbol geometry is offered, in the symbol's own coordinates; Revit also has
        /// GetInstanceGeometry, which applies Transform, and this stub has no counterpart.
        /// </summary>
        public GeometryElement GetSymbolGeometry() => Symbol.get_Geometry(new Options());

        internal override IEnumerable<XYZ> GetPoints() => (GetSymbolGeometry()?.GetPoints() ?? Enumerable.Empty<XYZ>()).Select(Transform.OfPoint);
    }

    public partial class Solid : GeometryObject
    {
        /// <summary>
        /// Host part: a solid made of the given faces.
        /// </summary>
        public Solid(params Face[] faces)
        {
            Faces = new FaceArray(faces);
        }

        public FaceArray Faces { get; }

        internal override IEnumerable<XYZ> GetPoints() => Faces.SelectMany(f => f.Mesh.GetPoints());
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> faces;

        internal FaceArray(IEnumerable<Face> faces)
        {
            this.faces = faces.ToList();
        }

        public int Size => faces.Count;
        public bool IsEmpty => faces.Count == 0;
        public Face get_Item(int index) => faces[index];
        public IEnumerator<Face> GetEnumerator() => faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A face carries its tessellation, given by the host; Triangulate returns it whatever the
    /// level of detail.
    /// </summary>
    public partial class Face : GeometryObject
    {
        /// <summary>
        /// Host part: a face of the given material, tessellated as the given mesh.
        /// </summary>
        public Face(ElementId materialElementId, PolymeshTopology mesh)
        {
            this.materialElementId = materialElementId ?? ElementId.InvalidElementId;
            Mesh = mesh;
        }

        readonly ElementId materialElementId;

        /// <summary>
        /// Set by Document.Paint.
        /// </summary>
        internal ElementId PaintMaterialId;

        internal PolymeshTopology Mesh { get; }

        internal ElementId OwnMaterialId => materialElementId;

        public ElementId MaterialElementId => PaintMaterialId ?? materialElementId;

        public Mesh Triangulate() => new Mesh(Mesh, MaterialElementId);

        /// <summary>
        /// In Revit the argument, from 0 to 1, sets how fine the tessellation is, with finer meshes
        /// toward 1.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
    }

    public partial class Mesh : GeometryObject
    {
        readonly PolymeshTopology topology;

        internal Mesh(PolymeshTopology topology, ElementId materialElementId)
        {
            this.topology = topology;
            MaterialElementId = materialElementId;
        }

        public ElementId MaterialElementId { get; }
        public IList<XYZ> Vertices => topology.GetPoints();
        public int NumTriangles => topology.NumberOfFacets;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(topology.GetFacet(index));
        public IList<XYZ> Normals => topology.GetNormals();
        public int NumberOfNormals => topology.NumberOfNormals;
        public XYZ GetNormal(int index) => topology.GetNormal(index);
        public DistributionOfNormals DistributionOfNormals => topology.DistributionOfNormals;

        internal override IEnumerable<XYZ> GetPoints() => topology.GetPoints();
    }

    public partial class MeshTriangle
    {
        readonly PolymeshFacet facet;

        internal MeshTriangle(PolymeshFacet facet)
        {
            this.facet = facet;
        }

        public uint get_Index(int index) => (uint)facet.GetVertices()[index];
    }

    public partial class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }

        public IList<int> GetVertices() => new List<int> { V1, V2, V3 };
    }

    /// <summary>
    /// A tessellated face: points, triangles, normals and UVs.
    /// </summary>
    public partial class PolymeshTopology
    {
        readonly List<XYZ> points;
        readonly List<PolymeshFacet> facets;
        readonly List<XYZ> normals;
        readonly List<UV> uvs;

        /// <summary>
        /// Host part: normals as DistributionOfNormals says (one, one per point or one per facet);
        /// uvs one per point or none.
        /// </summary>
        public PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets, IList<XYZ> normals, IList<UV> uvs, DistributionOfNormals distributionOfNormals)
        {
            this.points = points.ToList();
            this.facets = facets.ToList();
            this.normals = normals?.ToList() ?? new List<XYZ>();
            this.uvs = uvs?.ToList() ?? new List<UV>();
            DistributionOfNormals = distributionOfNormals;
        }

        /// <summary>
        /// Revit's PolymeshTopology also counts points and UVs (NumberOfPoints, NumberOfUVs) and
        /// reads a single UV with GetUV; in this stub they are reached only through GetPoints and
        /// GetUVs.
        /// </summary>
        public int NumberOfFacets => facets.Count;
        public int NumberOfNormals => normals.Count;
        public DistributionOfNormals DistributionOfNormals { get; }

        public IList<XYZ> GetPoints() => points.ToList();
        public IList<PolymeshFacet> GetFacets() => facets.ToList();
        public IList<XYZ> GetNormals() => normals.ToList();
        public IList<UV> GetUVs() => uvs.ToList();
        public XYZ GetPoint(int index) => points[index];
        public PolymeshFacet GetFacet(int index) => facets[index];
        public XYZ GetNormal(int index) => normals[index];
    }

    public partial class Curve : GeometryObject
    {
        internal List<XYZ> Tessellation = new List<XYZ>();

        public IList<XYZ> Tessellate() => Tessellation.ToList();

        /// <summary>
        /// Sums the chords of the tessellation, so an arc comes out short, unlike Revit's exact
        /// length: a quarter circle of radius 1 has 6 chords of 2·sin(7.5°) ≈ 0.26105, totalling
        /// about 1.5663 against π/2 ≈ 1.5708.
        /// </summary>
        public double Length => Enumerable.Range(1, Tessellation.Count - 1).Sum(i => Tessellation[i].DistanceTo(Tessellation[i - 1]));

        internal override IEnumerable<XYZ> GetPoints() => Tessellation;
    }

    public partial class Line : Curve
    {
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // There is no length check here, so any two points, even equal ones, make a line;
            // Revit's CreateBound throws when they are closer than the short curve tolerance.
            return new Line { Tessellation = { endpoint1, endpoint2 } };
        }

        public XYZ Origin => Tessellation[0];
    }

    public partial class Arc : Curve
    {
        /// <summary>
        /// The arc from startAngle to endAngle (radians) in the plane of xAxis and yAxis,
        /// tessellated in steps of at most 15 degrees.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            var arc = new Arc();
            // There is no check of radius, angles or axes, whereas Revit throws when they are
            // invalid. Example: a span of π/2 gives ceil(6) = 6 steps and 7 points; a span of zero
            // still gives 1 step and two equal points.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(endAngle - startAngle) / (Math.PI / 12)));
            for (int i = 0; i <= steps; i++)
            {
                double a = startAngle + (endAngle - startAngle) * i / steps;
                arc.Tessellation.Add(center + xAxis * (radius * Math.Cos(a)) + yAxis * (radius * Math.Sin(a)));
            }
            return arc;
        }
    }
}
