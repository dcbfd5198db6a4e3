// A plain stand-in for Revit's API (Autodesk.Revit.DB image export): writes a blank image of the view (README).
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
        /// Writes each view (the set of views, or the active one) as a blank PNG of PixelSize
        /// pixels: there is no renderer here.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            IList<ElementId> viewIds = options.ExportRange == ExportRange.SetOfViews ? options.GetViewsAndSheets() : new List<ElementId> { ActiveView.Id };
            foreach (ElementId viewId in viewIds)
            {
                // Each image is a white square of PixelSize by PixelSize and is always written as
                // PNG. Revit renders the view, sizes it by PixelSize along FitDirection with the
                // view's proportions, and writes the file type set in the options.
                using var bitmap = new Bitmap(options.PixelSize, options.PixelSize);
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(System.Drawing.Color.White);
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(options.FilePath), System.IO.Path.GetFileNameWithoutExtension(options.FilePath) + ImageExportOptions.GetFileName(this, viewId) + ".png");
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
