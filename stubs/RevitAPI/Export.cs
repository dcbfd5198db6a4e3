// A plain stand-in for Revit's API (Autodesk.Revit.DB custom export): walks a view's elements and calls the export context in Revit's order (README).
namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed = 0,
        Skip = 1,
    }

    public partial interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public partial class RenderNode
    {
        public string NodeName { get; internal set; } = "";
    }

    public partial class GroupNode : RenderNode
    {
        readonly Transform transform;

        internal GroupNode(Transform transform)
        {
            this.transform = transform;
        }

        public Transform GetTransform() => new Transform(transform);
    }

    public partial class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId)
        {
            SymbolId = symbolId;
        }

        public ElementId SymbolId { get; }
    }

    public partial class InstanceNode : GroupNode
    {
        readonly ElementId symbolId;

        internal InstanceNode(GeometryInstance instance) : base(instance.Transform)
        {
            symbolId = instance.Symbol.Id;
            NodeName = instance.Symbol.Name;
        }

        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(symbolId);

        public ElementId GetSymbolId() => symbolId;
    }

    public partial class LinkNode : GroupNode
    {
        readonly RevitLinkInstance link;

        internal LinkNode(RevitLinkInstance link) : base(link.GetTotalTransform())
        {
            this.link = link;
            NodeName = link.Name;
        }

        public Document GetDocument() => link.GetLinkDocument();

        public ElementId GetSymbolId() => link.GetTypeId();

        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(link.GetTypeId());
    }

    public partial class ViewNode : RenderNode
    {
        readonly View view;

        internal ViewNode(View view)
        {
            this.view = view;
            NodeName = view.Name;
        }

        public ElementId ViewId => view.Id;

        /// <summary>
        /// Tessellation detail asked for by the context; -1 when not set.
        /// </summary>
        public int LevelOfDetail { get; set; } = -1;

        public CameraInfo GetCameraInfo() => (view as View3D)?.CameraInfo;
    }

    public partial class CameraInfo
    {
        /// <summary>
        /// Host part: a view's camera (see View3D.CameraInfo).
        /// </summary>
        public CameraInfo(bool isPerspective, double horizontalExtent, double verticalExtent, double targetDistance, double nearDistance, double farDistance)
        {
            IsPerspective = isPerspective;
            HorizontalExtent = horizontalExtent;
            VerticalExtent = verticalExtent;
            TargetDistance = targetDistance;
            NearDistance = nearDistance;
            FarDistance = farDistance;
        }

        public bool IsPerspective { get; }
        public double HorizontalExtent { get; }
        public double VerticalExtent { get; }
        public double TargetDistance { get; }
        public double NearDistance { get; }
        public double FarDistance { get; }
        /// <summary>
        /// Always true in this stub; in Revit it turns false once the native object behind it is no
        /// longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }

    public partial class ContentNode : RenderNode
    {
        readonly Transform transform;

        internal ContentNode(Transform transform)
        {
            this.transform = transform;
        }

        public Transform GetTransform() => new Transform(transform);
    }

    /// <summary>
    /// A family's light source; its transform is in the coordinates of the instance being walked.
    /// </summary>
    public partial class LightNode : ContentNode
    {
        internal LightNode(FamilySymbol symbol) : base(symbol.LightTransform)
        {
            SymbolId = symbol.Id;
            NodeName = symbol.Name;
        }

        public ElementId SymbolId { get; }
    }

    public partial class RPCNode : ContentNode
    {
        /// <summary>
        /// The walk in CustomExporter never creates one, so OnRPC is never called in this stub,
        /// while Revit reports RPC content through it.
        /// </summary>
        internal RPCNode(Transform transform) : base(transform) { }
    }

    public partial class FaceNode : RenderNode
    {
        /// <summary>
        /// Revit's FaceNode gives its face through GetFace; this stub's node carries nothing, and
        /// ExportFace sends the mesh on its own through OnPolymesh.
        /// </summary>
        internal FaceNode() { }
    }

    /// <summary>
    /// The material of the geometry that follows, read from the material element (or the
    /// defaults when there is none).
    /// </summary>
    public partial class MaterialNode : RenderNode
    {
        internal MaterialNode(Document document, ElementId materialId)
        {
            MaterialId = materialId;
            var material = document.GetElement(materialId) as Material;
            NodeName = material?.Name ?? "";
            Color = material?.Color ?? new Color(127, 127, 127);
            Transparency = (material?.Transparency ?? 0) / 100.0;
            Smoothness = material?.Smoothness ?? 0;
        }

        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }
        public int Smoothness { get; }
        /// <summary>
        /// Fixed true, as with CameraInfo.IsValidObject in this stub.
        /// </summary>
        public bool IsValidObject => true;
    }

    public partial class CurveNode : RenderNode { }

    public partial class PointNode : RenderNode { }

    public partial class PolylineNode : RenderNode { }

    public partial class PolylineSegments { }

    public partial class LineSegment { }

    public partial class TextNode : RenderNode { }

    /// <summary>
    /// Walks the elements a view shows and reports them to the context in Revit's order:
    /// Start; per view OnViewBegin; per element (IsCanceled asked first) OnElementBegin, then its
    /// geometry: a family instance as OnInstanceBegin (a light source gives OnLight) ...
    /// OnInstanceEnd, a link as OnLinkBegin, the linked model's elements, OnLinkEnd, and each face
    /// as OnMaterial (when the material changes) and OnPolymesh (inside OnFaceBegin/OnFaceEnd only
    /// with IncludeGeometricObjects); OnElementEnd; OnViewEnd; Finish. A Begin that returns Skip
    /// skips what it opens, its End is still called. Start returning false ends the export at
    /// once.
    /// </summary>
    public partial class CustomExporter : IDisposable
    {
        readonly Document document;
        readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        public bool IncludeGeometricObjects { get; set; }

        /// <summary>
        /// When false, an exception from the context ends only the element that raised it.
        /// </summary>
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>
        /// Always true in this stub, and Dispose below does nothing; in Revit, a disposed
        /// CustomExporter reports false and frees what it holds.
        /// </summary>
        public bool IsValidObject => true;

        public void Export(View view) => Export(new List<ElementId> { view.Id });

        public void Export(IList<ElementId> viewIds)
        {
            if (!context.Start())
                return;
            try
            {
                foreach (ElementId viewId in viewIds)
                {
                    View view = document.GetElement(viewId) as View ?? throw new ArgumentException("The id is not a view of the document.", nameof(viewIds));
                    bool canceled = false;
                    if (context.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
                        canceled = !ExportElements(view, document, Transform.Identity);
                    context.OnViewEnd(viewId);
                    if (canceled)
                        break;
                }
            }
            finally
            {
                context.Finish();
            }
        }

        public void Dispose() { }

        /// <summary>
        /// False when the context canceled.
        /// </summary>
        bool ExportElements(View view, Document owner, Transform toModel)
        {
            foreach (Element element in owner.Elements.ToList())
            {
                if (!view.Shows(element, toModel))
                    continue;
                if (context.IsCanceled())
                    return false;
                try
                {
                    if (!ExportElement(view, element, toModel))
                        return false;
                }
                catch (Exception) when (!ShouldStopOnError)
                {
                }
            }
            return true;
        }

        bool ExportElement(View view, Element element, Transform toModel)
        {
            bool completed = true;
            if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
            {
                if (element is RevitLinkInstance link)
                {
                    var node = new LinkNode(link);
                    if (context.OnLinkBegin(node) == RenderNodeAction.Proceed && link.GetLinkDocument() != null)
                        completed = ExportElements(view, link.GetLinkDocument(), toModel.Multiply(link.GetTotalTransform()));
                    context.OnLinkEnd(node);
                }
                else
                {
                    ElementId lastMaterialId = null;
                    ExportGeometry(element, element.GetGeometryObjects(), ref lastMaterialId);
                }
            }
            context.OnElementEnd(element.Id);
            return completed;
        }

        void ExportGeometry(Element element, IEnumerable<GeometryObject> objects, ref ElementId lastMaterialId)
        {
            foreach (GeometryObject geometryObject in objects)
            {
                if (geometryObject.Visibility != Visibility.Visible)
                    continue;
                if (geometryObject is GeometryInstance instance)
                {
                    var node = new InstanceNode(instance);
                    if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                    {
                        if (instance.Symbol is FamilySymbol symbol && symbol.LightTransform is not null)
                            context.OnLight(new LightNode(symbol));
                        ElementId instanceMaterialId = null;
                        ExportGeometry(element, instance.Symbol.GetGeometryObjects(), ref instanceMaterialId);
                    }
                    context.OnInstanceEnd(node);
                    lastMaterialId = null;
                }
                else if (geometryObject is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                        ExportFace(element, face, ref lastMaterialId);
                }
            }
        }

        void ExportFace(Element element, Face face, ref ElementId lastMaterialId)
        {
            FaceNode node = null;
            if (IncludeGeometricObjects)
            {
                node = new FaceNode();
                if (context.OnFaceBegin(node) != RenderNodeAction.Proceed)
                {
                    context.OnFaceEnd(node);
                    return;
                }
            }
            // A face without a material of its own shows its element's category material.
            ElementId materialId = face.MaterialElementId;
            if (materialId == ElementId.InvalidElementId)
                materialId = element.Category?.Material?.Id ?? ElementId.InvalidElementId;
            if (materialId != lastMaterialId)
            {
                context.OnMaterial(new MaterialNode(element.Document, materialId));
                lastMaterialId = materialId;
            }
            context.OnPolymesh(face.Mesh);
            if (node is not null)
                context.OnFaceEnd(node);
        }
    }
}
