// A plain stand-in for Revit's API (Autodesk.Revit.DB image export): draws a view's triangles flat, seen along the view direction (README).
using System.Drawing;
using System.Drawing.Imaging;

namespace Autodesk.Revit.DB
{
    public enum ZoomFitType
    {
        FitToPage = 0,
        Zoom = 1,
    }

    public enum ImageResolution
    {
        DPI_72 = 0,
        DPI_150 = 1,
        DPI_300 = 2,
        DPI_600 = 3,
    }

    public enum FitDirectionType
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum ExportRange
    {
        VisibleRegionOfCurrentView = 0,
        CurrentView = 1,
        SetOfViews = 2,
    }

    public enum ImageFileType
    {
        BMP = 0,
        JPEGLossless = 1,
        JPEGMedium = 2,
        JPEGSmallest = 3,
        PNG = 4,
        TARGA = 5,
        TIFF = 6,
    }

    public partial class ImageExportOptions
    {
        IList<ElementId> viewsAndSheets = new List<ElementId>();

        public ImageExportOptions() { }

        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int PixelSize { get; set; } = 512;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public ExportRange ExportRange { get; set; } = ExportRange.VisibleRegionOfCurrentView;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public string FilePath { get; set; } = "";

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets)
        {
            this.viewsAndSheets = viewsAndSheets.ToList();
        }

        public IList<ElementId> GetViewsAndSheets() => viewsAndSheets.ToList();

        /// <summary>
        /// What ExportImage appends to FilePath (without its extension) for the view.
        /// </summary>
        public static string GetFileName(Document aDoc, ElementId dbViewId)
        {
            var view = (View)aDoc.GetElement(dbViewId);
            return " - " + (view.ViewType == ViewType.ThreeD ? "3D View" : view.ViewType.ToString()) + " - " + view.Name;
        }
    }

    public partial class Document
    {
        /// <summary>
        /// Writes each view (the set of views, or the active one) as a PNG of PixelSize pixels
        /// across: the view's triangles in grey on white, projected along the view direction.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            IList<ElementId> viewIds = options.ExportRange == ExportRange.SetOfViews ? options.GetViewsAndSheets() : new List<ElementId> { ActiveView.Id };
            foreach (ElementId viewId in viewIds)
            {
                var view = (View3D)GetElement(viewId);
                var collector = new TriangleCollector();
                new CustomExporter(this, collector).Export(view);
                ViewOrientation3D orientation = view.GetOrientation();
                XYZ up = orientation.UpDirection, right = orientation.ForwardDirection.CrossProduct(up);
                List<PointF[]> triangles = collector.Triangles.Select(t => t.Select(p => new PointF((float)p.DotProduct(right), (float)-p.DotProduct(up))).ToArray()).ToList();
                List<PointF> all = triangles.SelectMany(t => t).ToList();
                float minX = all.Count > 0 ? all.Min(p => p.X) : 0, minY = all.Count > 0 ? all.Min(p => p.Y) : 0;
                float width = all.Count > 0 ? all.Max(p => p.X) - minX : 1, height = all.Count > 0 ? all.Max(p => p.Y) - minY : 1;
                float scale = (options.PixelSize - 1) / Math.Max(width, 1e-6f);
                using var bitmap = new Bitmap(options.PixelSize, Math.Max(1, (int)Math.Ceiling(height * scale) + 1));
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(System.Drawing.Color.White);
                    foreach (PointF[] t in triangles)
                        g.FillPolygon(Brushes.Gray, t.Select(p => new PointF((p.X - minX) * scale, (p.Y - minY) * scale)).ToArray());
                }
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(options.FilePath), System.IO.Path.GetFileNameWithoutExtension(options.FilePath) + ImageExportOptions.GetFileName(this, viewId) + ".png");
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Gathers the exported triangles in model coordinates.
        /// </summary>
        class TriangleCollector : IExportContext
        {
            readonly Stack<Transform> transforms = new Stack<Transform>();

            public List<XYZ[]> Triangles { get; } = new List<XYZ[]>();

            public bool Start()
            {
                transforms.Push(Transform.Identity);
                return true;
            }

            public void Finish() { }
            public bool IsCanceled() => false;
            public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
            public void OnViewEnd(ElementId elementId) { }
            public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;
            public void OnElementEnd(ElementId elementId) { }

            public RenderNodeAction OnInstanceBegin(InstanceNode node)
            {
                transforms.Push(transforms.Peek().Multiply(node.GetTransform()));
                return RenderNodeAction.Proceed;
            }

            public void OnInstanceEnd(InstanceNode node) => transforms.Pop();

            public RenderNodeAction OnLinkBegin(LinkNode node)
            {
                transforms.Push(transforms.Peek().Multiply(node.GetTransform()));
                return RenderNodeAction.Proceed;
            }

            public void OnLinkEnd(LinkNode node) => transforms.Pop();
            public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
            public void OnFaceEnd(FaceNode node) { }
            public void OnRPC(RPCNode node) { }
            public void OnLight(LightNode node) { }
            public void OnMaterial(MaterialNode node) { }

            public void OnPolymesh(PolymeshTopology node)
            {
                Transform t = transforms.Peek();
                foreach (PolymeshFacet f in node.GetFacets())
                    Triangles.Add(new[] { t.OfPoint(node.GetPoint(f.V1)), t.OfPoint(node.GetPoint(f.V2)), t.OfPoint(node.GetPoint(f.V3)) });
            }
        }
    }
}
