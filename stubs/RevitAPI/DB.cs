// A plain stand-in for Revit's API (Autodesk.Revit.DB): documents, elements, categories and parameters; the host part builds the model (README).
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An element's id; compares by value.
    /// </summary>
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(int id) : this((long)id) { }

        public ElementId(BuiltInCategory id) : this((long)id) { }

        public ElementId(BuiltInParameter id) : this((long)id) { }

        public static ElementId InvalidElementId => new ElementId(-1L);

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public int Compare(ElementId id) => CompareTo(id);

        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);

        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Revit's own category ids, for the categories the add-in and its hosts use.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_WindowsFrameMullionCut = -2000017,
        OST_WindowsFrameMullionProjection = -2000018,
        OST_WindowsSillHeadCut = -2000019,
        OST_WindowsSillHeadProjection = -2000020,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_Furniture = -2000080,
        OST_Columns = -2000100,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_Railings = -2000175,
        OST_Reveals = -2000182,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_Cameras = -2000500,
        OST_Lights = -2000520,
        OST_Materials = -2000700,
        OST_RailingTopRail = -2000946,
        OST_RailingHandRail = -2000947,
        OST_RailingSupport = -2000948,
        OST_RailingTermination = -2000949,
        OST_RailingTopRailAboveCut = -2000950,
        OST_RailingHandRailAboveCut = -2000951,
        OST_LightingFixtures = -2001120,
        OST_LightingFixtureSource = -2001121,
        OST_Site = -2001260,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_Topography = -2001340,
        OST_RvtLinks = -2001352,
        OST_Planting = -2001360,
        OST_Entourage = -2001370,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        BASEPOINT_ANGLETON_PARAM = -1150194,
        BASEPOINT_ELEVATION_PARAM = -1150193,
        BASEPOINT_EASTWEST_PARAM = -1150192,
        BASEPOINT_NORTHSOUTH_PARAM = -1150191,
    }

    public enum CategoryType
    {
        Invalid = 0,
        Model = 1,
        Annotation = 2,
        Internal = 3,
        AnalyticalModel = 4,
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public partial class Document
    {
        readonly List<Element> elements = new List<Element>();
        readonly Dictionary<ElementId, Element> elementsById = new Dictionary<ElementId, Element>();
        long nextId = 1;

        /// <summary>
        /// Host part: a new, empty model with its project location, project base point and survey
        /// point. Without an application it gets one of its own.
        /// </summary>
        public Document(string title, string pathName = "", Autodesk.Revit.ApplicationServices.Application application = null)
        {
            Title = title;
            PathName = pathName;
            Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
            Settings = new Settings();
            ActiveProjectLocation = AddElement(new ProjectLocation());
            AddElement(new BasePoint(false));
            AddElement(new BasePoint(true));
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public string Title { get; set; }

        /// <summary>
        /// Empty for a model that was never saved.
        /// </summary>
        public string PathName { get; set; }

        /// <summary>
        /// Set by RevitLinkInstance for the linked model.
        /// </summary>
        public bool IsLinked { get; set; }

        public bool IsValidObject { get; private set; } = true;

        public Settings Settings { get; }

        /// <summary>
        /// Host part: the setter is what UIDocument.ActiveView uses.
        /// </summary>
        public View ActiveView { get; set; }

        public ProjectLocation ActiveProjectLocation { get; set; }

        public Element GetElement(ElementId id) => id is not null && elementsById.TryGetValue(id, out Element element) ? element : null;

        /// <summary>
        /// Host part: puts the element in the model under the next free id.
        /// </summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = NewElementId();
            element.Document = this;
            elements.Add(element);
            elementsById[element.Id] = element;
            element.OnAdded();
            return element;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId) ?? throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
            elements.Remove(element);
            elementsById.Remove(elementId);
            return new List<ElementId> { elementId };
        }

        /// <summary>
        /// Paints the face with the material.
        /// </summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            face.PaintMaterialId = materialId;
        }

        /// <summary>
        /// Raises the application's DocumentClosing; the document is invalid afterwards.
        /// </summary>
        public bool Close(bool saveModified)
        {
            Application.RaiseDocumentClosing(this);
            IsValidObject = false;
            return true;
        }

        public bool Close() => Close(true);

        internal IEnumerable<Element> Elements => elements;

        internal ElementId NewElementId() => new ElementId(nextId++);
    }

    /// <summary>
    /// An element of a model. Host part: its geometry is what the host adds with AddGeometry.
    /// </summary>
    public partial class Element
    {
        readonly List<GeometryObject> geometry = new List<GeometryObject>();
        readonly List<Parameter> parameters = new List<Parameter>();
        ElementId typeId = ElementId.InvalidElementId;

        /// <summary>
        /// Host part: a new element, for Document.AddElement.
        /// </summary>
        public Element() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public Document Document { get; internal set; }

        public virtual string Name { get; set; } = "";

        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public Category Category { get; set; }

        /// <summary>
        /// Host part: the setter; a view-specific element belongs to that view.
        /// </summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        public bool IsValidObject => Document is not null && Document.GetElement(Id) == this;

        public ElementId GetTypeId() => typeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            this.typeId = typeId;
            return Id;
        }

        /// <summary>
        /// Host part: adds a piece of the element's geometry (a Solid of Faces, a Line, an Arc).
        /// </summary>
        public void AddGeometry(GeometryObject geometryObject)
        {
            geometry.Add(geometryObject);
        }

        /// <summary>
        /// Host part: adds a parameter that LookupParameter finds by name.
        /// </summary>
        public Parameter AddParameter(Parameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Null when the element has no geometry.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            List<GeometryObject> objects = GetGeometryObjects().ToList();
            return objects.Count == 0 ? null : new GeometryElement(objects);
        }

        /// <summary>
        /// The materials of the element's faces (false), or the materials painted on them (true).
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            return GetFaces(GetGeometryObjects())
                .Select(f => returnPaintMaterials ? f.PaintMaterialId : f.OwnMaterialId)
                .Where(id => id is not null && id != ElementId.InvalidElementId)
                .Distinct()
                .ToList();
        }

        public bool IsHidden(View view) => view.HiddenElementIds.Contains(Id);

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        public Parameter get_Parameter(BuiltInParameter parameterId) => parameters.FirstOrDefault(p => p.Id.Value == (long)parameterId);

        internal virtual IEnumerable<GeometryObject> GetGeometryObjects() => geometry;

        /// <summary>
        /// The element's points in model coordinates.
        /// </summary>
        internal virtual IEnumerable<XYZ> GetModelPoints() => GetGeometryObjects().SelectMany(o => o.GetPoints());

        /// <summary>
        /// Called by Document.AddElement once Id and Document are set.
        /// </summary>
        internal virtual void OnAdded() { }

        static IEnumerable<Face> GetFaces(IEnumerable<GeometryObject> objects)
        {
            foreach (GeometryObject o in objects)
            {
                if (o is Solid solid)
                {
                    foreach (Face f in solid.Faces)
                        yield return f;
                }
                else if (o is GeometryInstance instance)
                {
                    foreach (Face f in GetFaces(instance.Symbol.GetGeometryObjects()))
                        yield return f;
                }
            }
        }
    }

    public partial class ElementType : Element
    {
        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public string FamilyName { get; set; } = "";
    }

    public partial class FamilySymbol : ElementType
    {
        /// <summary>
        /// Host part: where the family's light source sits, in the symbol's coordinates; null for
        /// a family without a light. An instance of it gives OnLight when exported.
        /// </summary>
        public Transform LightTransform { get; set; }
    }

    public partial class CADLinkType : ElementType { }

    public partial class HostObject : Element { }

    public partial class Wall : HostObject { }

    public partial class Level : Element
    {
        public double Elevation { get; set; }
    }

    public partial class GraphicsStyle : Element
    {
        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public Category GraphicsStyleCategory { get; set; }
    }

    public partial class DesignOption : Element { }

    public abstract partial class Instance : Element
    {
        protected Transform transform;

        public Transform GetTransform() => new Transform(transform);

        public Transform GetTotalTransform() => new Transform(transform);
    }

    /// <summary>
    /// A placed family symbol: its geometry is the symbol's geometry under its transform.
    /// </summary>
    public partial class FamilyInstance : Instance
    {
        /// <summary>
        /// Host part: the symbol must already be in the document.
        /// </summary>
        public FamilyInstance(FamilySymbol symbol, Transform transform)
        {
            Symbol = symbol;
            this.transform = transform;
            ChangeTypeId(symbol.Id);
        }

        public FamilySymbol Symbol { get; }

        internal override IEnumerable<GeometryObject> GetGeometryObjects() => base.GetGeometryObjects().Prepend(new GeometryInstance(GetTransform(), Symbol));
    }

    /// <summary>
    /// A linked model placed by a transform.
    /// </summary>
    public partial class RevitLinkInstance : Instance
    {
        readonly Document linkDocument;

        /// <summary>
        /// Host part: links the document (which becomes IsLinked) under the transform; null is a
        /// link whose model is not loaded.
        /// </summary>
        public RevitLinkInstance(Document linkDocument, Transform transform)
        {
            this.linkDocument = linkDocument;
            this.transform = transform;
            linkDocument?.IsLinked = true;
        }

        public Document GetLinkDocument() => linkDocument;

        internal override IEnumerable<XYZ> GetModelPoints() => (linkDocument?.Elements ?? []).Where(e => !(e is ElementType)).SelectMany(e => e.GetModelPoints()).Select(transform.OfPoint);

        internal override void OnAdded()
        {
            Category ??= Category.GetCategory(Document, BuiltInCategory.OST_RvtLinks);
        }
    }

    public partial class BasePoint : Element
    {
        internal BasePoint(bool isShared)
        {
            IsShared = isShared;
            foreach (BuiltInParameter p in new[] { BuiltInParameter.BASEPOINT_EASTWEST_PARAM, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, BuiltInParameter.BASEPOINT_ELEVATION_PARAM, BuiltInParameter.BASEPOINT_ANGLETON_PARAM })
            {
                AddParameter(new Parameter(p, p.ToString(), StorageType.Double)).Set(0.0);
            }
        }

        public bool IsShared { get; }

        public static BasePoint GetProjectBasePoint(Document document) => document.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);

        public static BasePoint GetSurveyPoint(Document document) => document.Elements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared);

        internal override void OnAdded()
        {
            Category = Category.GetCategory(Document, IsShared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint);
        }
    }

    /// <summary>
    /// The model's place in shared coordinates: one position, whatever the point asked for.
    /// </summary>
    public partial class ProjectLocation : Element
    {
        ProjectPosition position = new ProjectPosition(0, 0, 0, 0);

        public ProjectPosition GetProjectPosition(XYZ point) => position;
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid => true;
    }

    public partial class Material : Element
    {
        Material() { }

        public static ElementId Create(Document document, string name) => document.AddElement(new Material { Name = name }).Id;

        public Color Color { get; set; } = new Color(127, 127, 127);

        /// <summary>
        /// 0 (opaque) to 100.
        /// </summary>
        public int Transparency { get; set; }

        /// <summary>
        /// 0 to 128.
        /// </summary>

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int Smoothness { get; set; }

        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        internal override void OnAdded()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Materials);
        }
    }

    public partial class AppearanceAssetElement : Element
    {
        Autodesk.Revit.DB.Visual.Asset renderingAsset;

        AppearanceAssetElement() { }

        public static AppearanceAssetElement Create(Document document, string name, Autodesk.Revit.DB.Visual.Asset asset) => document.AddElement(new AppearanceAssetElement { Name = name, renderingAsset = asset });

        public Autodesk.Revit.DB.Visual.Asset GetRenderingAsset() => renderingAsset;
    }

    public partial class Definition
    {
        internal Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public partial class Parameter
    {
        object value;

        /// <summary>
        /// Host part: a parameter without a value, for Element.AddParameter.
        /// </summary>
        public Parameter(string name, StorageType storageType) : this(BuiltInParameter.INVALID, name, storageType) { }

        internal Parameter(BuiltInParameter id, string name, StorageType storageType)
        {
            Id = new ElementId(id);
            Definition = new Definition(name);
            StorageType = storageType;
        }

        public ElementId Id { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => value is not null;

        public double AsDouble() => value is double d ? d : 0.0;
        public int AsInteger() => value is int i ? i : 0;

        public bool Set(double value) => SetValue(value);
        public bool Set(int value) => SetValue(value);
        public bool Set(string value) => SetValue(value);
        public bool Set(ElementId value) => SetValue(value);

        bool SetValue(object value)
        {
            this.value = value;
            return true;
        }
    }

    /// <summary>
    /// A document's category (built-in, with Revit's id) or subcategory.
    /// </summary>
    public partial class Category
    {
        internal Category(ElementId id, string name, Category parent, CategoryType categoryType)
        {
            Id = id;
            Name = name;
            Parent = parent;
            CategoryType = categoryType;
            CanAddSubcategory = categoryType == CategoryType.Model && parent is null;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public Category Parent { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public CategoryType CategoryType { get; set; }

        /// <summary>
        /// Host part: the setter.
        /// </summary>
        public bool CanAddSubcategory { get; set; }

        public Material Material { get; set; }

        public BuiltInCategory BuiltInCategory => Parent is null ? (BuiltInCategory)Id.Value : BuiltInCategory.INVALID;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.Find(categoryId);
    }

    public partial class CategoryNameMap : IEnumerable<Category>
    {
        internal readonly List<Category> Items = new List<Category>();

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Contains(string name) => Items.Any(c => c.Name == name);
        public Category this[string name] => Items.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A document's categories. A built-in category is made the first time it is asked for, as
    /// every Revit model already has them.
    /// </summary>
    public partial class Categories : CategoryNameMap
    {
        internal Categories() { }

        public Category get_Item(BuiltInCategory categoryId)
        {
            Category category = Items.FirstOrDefault(c => c.Id.Value == (long)categoryId);
            if (category is null)
            {
                CategoryType type = categoryId switch
                {
                    BuiltInCategory.OST_Materials or BuiltInCategory.OST_Views => CategoryType.Internal,
                    BuiltInCategory.OST_Levels => CategoryType.Annotation,
                    _ => CategoryType.Model,
                };
                category = new Category(new ElementId(categoryId), categoryId.ToString().Replace("OST_", ""), null, type);
                Items.Add(category);
            }
            return category;
        }

        internal Category Find(ElementId id)
        {
            IEnumerable<Category> all = Items.SelectMany(c => c.SubCategories.Prepend(c));
            return all.FirstOrDefault(c => c.Id == id);
        }
    }

    public partial class Settings
    {
        internal Settings()
        {
            Categories = new Categories();
        }

        public Categories Categories { get; }
    }

    public partial class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> elements = new List<Element>();

        public ElementSet() { }

        public int Size => elements.Count;
        public bool IsEmpty => elements.Count == 0;
        public bool Contains(Element element) => elements.Contains(element);

        public void Clear() => elements.Clear();
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The elements of a document (or those a view shows) that pass every filter applied.
    /// </summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document document;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document;
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            View view = (View)document.GetElement(viewId);
            filters.Add(e => view.Shows(e, Transform.Identity));
        }

        public FilteredElementCollector OfClass(Type type) => Filter(type.IsInstanceOfType);

        public FilteredElementCollector WhereElementIsNotElementType() => Filter(e => !(e is ElementType));

        public FilteredElementCollector WhereElementIsViewIndependent() => Filter(e => !e.ViewSpecific);

        public int GetElementCount() => this.Count();

        public Element FirstElement() => this.FirstOrDefault();

        public IEnumerator<Element> GetEnumerator() => document.Elements.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        FilteredElementCollector Filter(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }
    }
}
