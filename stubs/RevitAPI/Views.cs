// A plain stand-in for Revit's API (Autodesk.Revit.DB views): what a view shows, hides and cuts away (README).
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0,
        FloorPlan = 1,
        CeilingPlan = 2,
        Elevation = 3,
        ThreeD = 4,
        Schedule = 5,
        DrawingSheet = 6,
        DraftingView = 10,
        Legend = 11,
        Section = 117,
        Walkthrough = 124,
        Rendering = 125,
    }

    public partial class View : Element
    {
        /// <summary>
        /// Host part: a new view, for Document.AddElement.
        /// </summary>
        public View() { }

        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public ViewType ViewType { get; set; } = ViewType.Undefined;

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

        public void HideElements(ICollection<ElementId> elementIds)
        {
            HiddenElementIds.UnionWith(elementIds);
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            HiddenElementIds.ExceptWith(elementIds);
        }

        internal HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();

        /// <summary>
        /// Whether the view draws the element (of this view's document or, placed by toModel, of
        /// a linked one): an element with geometry or a link, not a type or a view, owned by no
        /// other view, and not hidden.
        /// </summary>
        internal virtual bool Shows(Element element, Transform toModel)
        {
            if (element is ElementType || element is View)
                return false;
            if (!(element is RevitLinkInstance) && element.get_Geometry(new Options()) is null)
                return false;
            if (element.ViewSpecific && (element.Document != Document || element.OwnerViewId != Id))
                return false;
            if (element.Document == Document && element.IsHidden(this))
                return false;
            return true;
        }

        internal override void OnAdded()
        {
            Category ??= Category.GetCategory(Document, BuiltInCategory.OST_Views);
        }
    }

    public partial class View3D : View
    {
        BoundingBoxXYZ sectionBox;
        ViewOrientation3D orientation = new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY);

        /// <summary>
        /// Host part: a new 3D view, for Document.AddElement.
        /// </summary>
        public View3D()
        {
            ViewType = ViewType.ThreeD;
        }

        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public bool IsPerspective { get; set; }

        public bool IsSectionBoxActive { get; set; }

        /// <summary>
        /// Host part: the camera that ViewNode.GetCameraInfo gives for this view (null: none).
        /// </summary>
        public CameraInfo CameraInfo { get; set; }

        /// <summary>
        /// A copy of the box last set, or null if none was.
        /// </summary>
        public BoundingBoxXYZ GetSectionBox() => sectionBox is null ? null : new BoundingBoxXYZ { Min = sectionBox.Min, Max = sectionBox.Max, Transform = new Transform(sectionBox.Transform), Enabled = sectionBox.Enabled };

        /// <summary>
        /// Sets the box and turns it on.
        /// </summary>
        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            sectionBox = new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max, Transform = new Transform(boundingBox.Transform), Enabled = true };
            IsSectionBoxActive = true;
        }

        public ViewOrientation3D GetOrientation() => orientation;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            orientation = newViewOrientation3D;
        }

        /// <summary>
        /// An active section box also cuts away what lies wholly outside it (by the element's
        /// bounding box; nothing is clipped).
        /// </summary>
        internal override bool Shows(Element element, Transform toModel)
        {
            if (!base.Shows(element, toModel))
                return false;
            if (!IsSectionBoxActive || sectionBox is null)
                return true;
            Transform toBox = sectionBox.Transform.Inverse.Multiply(toModel);
            List<XYZ> points = element.GetModelPoints().Select(toBox.OfPoint).ToList();
            if (points.Count == 0)
                return true;
            return points.Max(p => p.X) >= sectionBox.Min.X && points.Min(p => p.X) <= sectionBox.Max.X
                && points.Max(p => p.Y) >= sectionBox.Min.Y && points.Min(p => p.Y) <= sectionBox.Max.Y
                && points.Max(p => p.Z) >= sectionBox.Min.Z && points.Min(p => p.Z) <= sectionBox.Max.Z;
        }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }
}
