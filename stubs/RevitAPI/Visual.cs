// A plain stand-in for Revit's API (Autodesk.Revit.DB.Visual): rendering assets as the host builds them (README).
namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType
    {
        APT_Unknown = 0,
        APT_Properties = 1,
        APT_Boolean = 2,
        APT_Enum = 3,
        APT_Integer = 4,
        APT_Float = 5,
        APT_Double = 6,
        APT_DoubleArray2d = 7,
        APT_DoubleArray3d = 8,
        APT_DoubleArray4d = 9,
        APT_Double44 = 10,
        APT_String = 11,
        APT_Time = 12,
        APT_Distance = 14,
        APT_Asset = 15,
        APT_Reference = 16,
        APT_Int64 = 17,
        APT_UInt64 = 18,
        APT_List = 19,
        APT_FloatArray = 20,
    }

    public partial class AssetProperty
    {
        readonly List<AssetProperty> connectedProperties = new List<AssetProperty>();

        internal AssetProperty(string name, AssetPropertyType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public AssetPropertyType Type { get; }

        /// <summary>
        /// The one asset connected to this property (e.g. a texture), or null.
        /// </summary>
        public Asset GetSingleConnectedAsset() => connectedProperties.OfType<Asset>().FirstOrDefault();

        /// <summary>
        /// Host part: connects an asset (e.g. a unified bitmap) to this property.
        /// </summary>
        public void ConnectAsset(Asset asset)
        {
            connectedProperties.Add(asset);
        }
    }

    public partial class AssetProperties : AssetProperty
    {
        readonly List<AssetProperty> properties = new List<AssetProperty>();

        internal AssetProperties(string name, AssetPropertyType type) : base(name, type) { }

        public int Size => properties.Count;
        public AssetProperty this[int index] => properties[index];
        public AssetProperty this[string name] => FindByName(name);
        public AssetProperty Get(int index) => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        /// <summary>
        /// Host part: adds a property.
        /// </summary>
        public T AddProperty<T>(T property) where T : AssetProperty
        {
            properties.Add(property);
            return property;
        }
    }

    public partial class Asset : AssetProperties
    {
        /// <summary>
        /// Host part: an empty asset of the given schema name (e.g. "GenericSchema").
        /// </summary>
        public Asset(string name) : base(name, AssetPropertyType.APT_Asset) { }

        public string Title { get; set; } = "";
    }

    public partial class AssetPropertyString : AssetProperty
    {
        /// <summary>
        /// Host part.
        /// </summary>
        public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.APT_String)
        {
            Value = value;
        }

        public string Value { get; set; }
    }

    /// <summary>
    /// Four doubles, for a colour red, green, blue, alpha from 0 to 1.
    /// </summary>
    public partial class AssetPropertyDoubleArray4d : AssetProperty
    {
        /// <summary>
        /// Host part.
        /// </summary>
        public AssetPropertyDoubleArray4d(string name, double v1, double v2, double v3, double v4) : base(name, AssetPropertyType.APT_DoubleArray4d) { }
    }
}
