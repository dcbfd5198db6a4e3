// A plain stand-in for Revit's API (Autodesk.Revit.UI, .UI.Selection): the UI session, the ribbon and external commands; the host part drives it (README).
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        /// <summary>
        /// Host part: what Revit passes to IExternalCommand.Execute.
        /// </summary>
        public ExternalCommandData() { }

        public UIApplication Application { get; set; }
        public View View { get; set; }
    }

    public partial class ApplicationArray : IEnumerable<IExternalApplication>
    {
        readonly List<IExternalApplication> applications = new List<IExternalApplication>();

        public int Size => applications.Count;
        public bool IsEmpty => applications.Count == 0;
        public IExternalApplication this[int index] => applications[index];

        /// <summary>
        /// Host part: Revit appends each add-in application it loaded.
        /// </summary>
        public void Append(IExternalApplication application)
        {
            applications.Add(application);
        }

        public IEnumerator<IExternalApplication> GetEnumerator() => applications.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The UI session: the active document, the loaded add-ins, the ribbon and the UI events.
    /// </summary>
    public partial class UIApplication
    {
        readonly List<string> ribbonTabNames = new List<string>();
        readonly List<KeyValuePair<string, RibbonPanel>> ribbonPanels = new List<KeyValuePair<string, RibbonPanel>>();

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; private set; }

        public ApplicationArray LoadedApplications { get; } = new ApplicationArray();

        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public nint MainWindowHandle { get; set; }

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>
        /// Host part: makes the document the active one, as opening it in Revit's UI would.
        /// </summary>
        public UIDocument ActivateDocument(Document document)
        {
            ActiveUIDocument = new UIDocument(document) { Application = this };
            return ActiveUIDocument;
        }

        /// <summary>
        /// Host part: raises Idling, as Revit does when it has nothing to do.
        /// </summary>
        public void RaiseIdling()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
        }

        /// <summary>
        /// Host part: the ribbon tabs that add-ins created, in order.
        /// </summary>
        public IList<string> RibbonTabNames => ribbonTabNames.ToList();

        public void CreateRibbonTab(string tabName)
        {
            if (ribbonTabNames.Contains(tabName))
                throw new ArgumentException("The tab already exists.", nameof(tabName));
            ribbonTabNames.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!ribbonTabNames.Contains(tabName))
                throw new ArgumentException("The tab does not exist.", nameof(tabName));
            return AddPanel(tabName, panelName);
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => ribbonPanels.Where(p => p.Key == tabName).Select(p => p.Value).ToList();

        internal void RaiseViewActivated(View previousActiveView, View currentActiveView)
        {
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(previousActiveView, currentActiveView));
        }

        RibbonPanel AddPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            ribbonPanels.Add(new KeyValuePair<string, RibbonPanel>(tabName, panel));
            return panel;
        }
    }

    /// <summary>
    /// The UI session as an add-in sees it at startup; everything is the UI application's.
    /// </summary>
    public partial class UIControlledApplication
    {
        readonly UIApplication uiApplication;

        /// <summary>
        /// Host part: what Revit passes to IExternalApplication.OnStartup.
        /// </summary>
        public UIControlledApplication(UIApplication uiApplication)
        {
            this.uiApplication = uiApplication;
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(uiApplication.Application);
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public nint MainWindowHandle => uiApplication.MainWindowHandle;

        public ApplicationArray LoadedApplications => uiApplication.LoadedApplications;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { uiApplication.Idling += value; }
            remove { uiApplication.Idling -= value; }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add { uiApplication.ViewActivated += value; }
            remove { uiApplication.ViewActivated -= value; }
        }

        public void CreateRibbonTab(string tabName) => uiApplication.CreateRibbonTab(tabName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => uiApplication.CreateRibbonPanel(tabName, panelName);

        public List<RibbonPanel> GetRibbonPanels(string tabName) => uiApplication.GetRibbonPanels(tabName);
    }

    public partial class UIDocument
    {
        readonly List<UIView> openViews = new List<UIView>();

        public UIDocument(Document document)
        {
            Document = document;
            if (document.ActiveView is not null)
                openViews.Add(new UIView(document.ActiveView.Id));
        }

        public Document Document { get; }

        public UIApplication Application { get; internal set; }

        public bool IsValidObject => Document.IsValidObject;

        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();

        /// <summary>
        /// Setting it opens the view (if it was not) and raises ViewActivated when it changes.
        /// </summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                View previous = Document.ActiveView;
                Document.ActiveView = value;
                if (!openViews.Any(v => v.ViewId == value.Id))
                    openViews.Add(new UIView(value.Id));
                if (previous != value)
                    Application?.RaiseViewActivated(previous, value);
            }
        }

        public IList<UIView> GetOpenUIViews() => openViews.ToList();
    }

    public partial class UIView
    {
        internal UIView(ElementId viewId)
        {
            ViewId = viewId;
        }

        public ElementId ViewId { get; }
    }

    public partial class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
            Title = name;
        }

        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData.CreateItem();
            items.Add(item);
            return item;
        }



        /// <summary>
        /// AddSeparator adds nothing in this stub, while Revit adds a separator to the panel at
        /// that point.
        /// </summary>
        public void AddSeparator() { }

        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string ToolTip { get; set; } = "";
        public string LongDescription { get; set; } = "";

        internal abstract RibbonItem CreateItem();
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; } = "";

        internal override RibbonItem CreateItem()
        {
            return new PushButton(Name, AssemblyName, ClassName) { ItemText = Text, ToolTip = ToolTip, LongDescription = LongDescription, AvailabilityClassName = AvailabilityClassName };
        }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string ItemText { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; } = "";
        public string LongDescription { get; set; } = "";
    }

    public partial class RibbonButton : RibbonItem
    {
        internal RibbonButton(string name) : base(name) { }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(string name, string assemblyName, string className) : base(name)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; } = "";
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        ICollection<ElementId> elementIds = new List<ElementId>();

        internal Selection() { }

        public ICollection<ElementId> GetElementIds() => elementIds.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            this.elementIds = elementIds.ToList();
        }
    }
}
