// A plain stand-in for Revit's API (Autodesk.Revit.ApplicationServices, Autodesk.Revit.Creation): the session and its document events (README).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1,
        English_USA = 0,
        German = 1,
        Spanish = 2,
        French = 3,
        Italian = 4,
        Dutch = 5,
        Chinese_Simplified = 6,
        Chinese_Traditional = 7,
        Japanese = 8,
        Korean = 9,
        Russian = 10,
        Czech = 11,
        Polish = 12,
        Hungarian = 13,
        Brazilian_Portuguese = 14,
        English_GB = 15,
    }

    /// <summary>
    /// The Revit session. Host part: the constructor and the setters of what the session reports.
    /// </summary>
    public partial class Application
    {
        public Application() { }

        public string VersionNumber { get; set; } = "2024";
        public string VersionBuild { get; set; } = "24.0.0.0";
        public string SubVersionNumber { get; set; } = "2024.0";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string CurrentUsersAddinsDataFolderPath { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>
        /// Host part: raises DocumentChanged, as Revit does when a transaction ends.
        /// </summary>
        public void RaiseDocumentChanged(DocumentChangedEventArgs args)
        {
            DocumentChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raised by Document.Close.
        /// </summary>
        internal void RaiseDocumentClosing(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
        }
    }

    /// <summary>
    /// The session as an add-in sees it at startup; everything is the application's.
    /// </summary>
    public partial class ControlledApplication
    {
        readonly Application application;

        internal ControlledApplication(Application application)
        {
            this.application = application;
        }

        public string VersionNumber => application.VersionNumber;
        public string VersionBuild => application.VersionBuild;
        public string SubVersionNumber => application.SubVersionNumber;
        public LanguageType Language => application.Language;
        public string CurrentUsersAddinsDataFolderPath => application.CurrentUsersAddinsDataFolderPath;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add { application.DocumentChanged += value; }
            remove { application.DocumentChanged -= value; }
        }

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        {
            add { application.DocumentClosing += value; }
            remove { application.DocumentClosing -= value; }
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        internal Application() { }

        public Options NewGeometryOptions() => new Options();
    }
}
