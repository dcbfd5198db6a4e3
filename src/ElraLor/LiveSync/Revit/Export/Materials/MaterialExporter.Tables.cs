/*
 * Holds static lookup tables that turn Revit appearance choices (ceramic type and application,
 * concrete finish and sealant, metal type and finish, paint, stone, water and others) into numeric
 * shading parameters and Vector3 colors. It also defines a default material id and a fallback
 * material. Each table is a Dictionary keyed by one enum or by a tuple of enums. Its value is a
 * named tuple or a Vector3, so fields such as Specular or SpecularRoughness are read by name. The
 * tables are static and built once when the type initializes, and every MaterialExporter instance
 * shares them. A key combination that has no entry in a table gives no value.
 */
using System.Collections.Generic;
using System.Numerics;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.PluginBase.Model;
using ElraLor.LiveSync.Revit.Model;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace ElraLor.LiveSync.Revit.Export.Materials;

public partial class MaterialExporter
{
    // constant properties of materials (see https://help.autodesk.com/view/ARNOL/ENU/?guid=ai_materials_autodeskstandardsurface_smf_appearance_1_ui_appearance_appearancemodel)

    private static readonly Dictionary<(CeramicType Type, CeramicApplicationType Application), (
        double Roughness, double Specular, double SpecularRoughness)> CeramicProperties = new()
    {
        // ceramic
        { (CeramicType.Ceramic, CeramicApplicationType.HighGlossy), (0.09, 0.90, 0.85) },
        { (CeramicType.Ceramic, CeramicApplicationType.Satin), (0.06, 0.60, 0.50) },
        { (CeramicType.Ceramic, CeramicApplicationType.Matte), (0.04, 0.40, 0.32) },
        // porcelain
        { (CeramicType.Porcelain, CeramicApplicationType.HighGlossy), (0.04, 0.38, 0.9) },
        { (CeramicType.Porcelain, CeramicApplicationType.Satin), (0.03, 0.32, 0.4) },
        { (CeramicType.Porcelain, CeramicApplicationType.Matte), (0.03, 0.3, 0.25) }
    };

    /// <summary>
    /// Covers 5 finishes times 3 sealants, 15 entries. SpecularIor is nullable: the Stamped rows
    /// hold null where the other finishes hold a number, and Polished with no sealant holds 0,
    /// which is a value, not an absence. The Epoxy and Acryl rows repeat the same values for
    /// Straight, Curves and Smooth and differ only for Polished. The Stamped value 140d / 255 is
    /// computed in double because of the d suffix, about 0.549; written as 140 / 255 it would be
    /// integer division and give 0.
    /// </summary>
    private static readonly Dictionary<
        (ConcreteFinishType Finish, ConcreteSealantType Sealant), (
        double Diffuse, double Specular, double? SpecularIor, double SpecularRoughness)> ConcreteProperties = new()
    {
        // straight broom finish concrete
        { (ConcreteFinishType.Straight, ConcreteSealantType.None), (0.05, 0.05, 50, 0.40) },
        { (ConcreteFinishType.Straight, ConcreteSealantType.Epoxy), (0.15, 1, 5, 0.6) },
        { (ConcreteFinishType.Straight, ConcreteSealantType.Acryl), (0.15, 1, 3, 0.6) },
        // curved broom finish concrete
        { (ConcreteFinishType.Curves, ConcreteSealantType.None), (0.05, 0.05, 85, 0.40) },
        { (ConcreteFinishType.Curves, ConcreteSealantType.Epoxy), (0.15, 1, 5, 0.6) },
        { (ConcreteFinishType.Curves, ConcreteSealantType.Acryl), (0.15, 1, 3, 0.6) },
        // smooth finish concrete
        { (ConcreteFinishType.Smooth, ConcreteSealantType.None), (0.2, 0.05, 50, 0.30) },
        { (ConcreteFinishType.Smooth, ConcreteSealantType.Epoxy), (0.15, 1, 5, 0.6) },
        { (ConcreteFinishType.Smooth, ConcreteSealantType.Acryl), (0.15, 1, 3, 0.6) },
        // polished finish concrete
        { (ConcreteFinishType.Polished, ConcreteSealantType.None), (0.15, 0.05, 0, 0.6) },
        { (ConcreteFinishType.Polished, ConcreteSealantType.Epoxy), (0.15, 1, 2, 0.6) },
        { (ConcreteFinishType.Polished, ConcreteSealantType.Acryl), (0.15, 1, 1, 0.6) },
        // stamped finish concrete
        { (ConcreteFinishType.Stamped, ConcreteSealantType.None), (0.05, 0.05, null, 140d / 255) },
        { (ConcreteFinishType.Stamped, ConcreteSealantType.Epoxy), (0.15, 1, null, 0.6) },
        { (ConcreteFinishType.Stamped, ConcreteSealantType.Acryl), (0.15, 1, null, 0.6) }
    };

    /// <summary>
    /// Maps each of the 6 glazing tint choices to a transmittance color. The values match
    /// SolidGlassColors entry for entry, but the two tables are keyed by different enum types, so
    /// one cannot be looked up with the other's key. A change to a color here does not carry over
    /// to the solid glass table.
    /// </summary>
    private static readonly Dictionary<GlazingTransmittanceColorType, Vector3> GlazingProperties = new()
    {
        { GlazingTransmittanceColorType.Clear, new Vector3(0.858f, 0.893f, 0.879f) },
        { GlazingTransmittanceColorType.Green, new Vector3(0.676f, 0.797f, 0.737f) },
        { GlazingTransmittanceColorType.Gray, new Vector3(0.451f, 0.449f, 0.472f) },
        { GlazingTransmittanceColorType.Blue, new Vector3(0.367f, 0.514f, 0.651f) },
        { GlazingTransmittanceColorType.Bluegreen, new Vector3(0.654f, 0.788f, 0.772f) },
        { GlazingTransmittanceColorType.Bronze, new Vector3(0.583f, 0.516f, 0.467f) }
    };

    /// <summary>
    /// Keyed by the finish alone, 4 entries. Unfinished has much lower diffuse and specular values,
    /// 0.01 and 0.06, than the coated finishes.
    /// </summary>
    private static readonly Dictionary<HardwoodFinishType, (double Diffuse, double Specular, double SpecularRoughness)>
        HardwoodProperties = new()
        {
            { HardwoodFinishType.Glossy, (0.10, 0.70, 0.7) }, { HardwoodFinishType.Semigloss, (0.15, 1.00, 0.55) },
            { HardwoodFinishType.Satin, (0.15, 1.00, 0.38) }, { HardwoodFinishType.Unfinished, (0.01, 0.06, 0.28) }
        };

    /// <summary>
    /// Covers 2 types times 3 applications, 6 entries. SpecularRoughness is 0.5 in every row, so
    /// only Roughness varies, and Unfinished gives 0.0 for both masonry and CMU.
    /// </summary>
    private static readonly Dictionary<(MasonryCMUType Type, MasonryCMUApplicationType Application), (
        double Roughness, double SpecularRoughness)> MasonryProperties = new()
    {
        // masonry
        { (MasonryCMUType.Masonry, MasonryCMUApplicationType.Glossy), (0.06, 0.5) },
        { (MasonryCMUType.Masonry, MasonryCMUApplicationType.Matte), (0.1, 0.5) },
        { (MasonryCMUType.Masonry, MasonryCMUApplicationType.Unfinished), (0.0, 0.5) },
        // concrete masonry unit
        { (MasonryCMUType.CMU, MasonryCMUApplicationType.Glossy), (0.08, 0.5) },
        { (MasonryCMUType.CMU, MasonryCMUApplicationType.Matte), (0.1, 0.5) },
        { (MasonryCMUType.CMU, MasonryCMUApplicationType.Unfinished), (0.0, 0.5) }
    };

    /// <summary>
    /// The base color and an optional second reflectivity color for each metal. new Vector3(0.957f)
    /// sets all three components to 0.957, a neutral grey, for aluminum and chrome. Copper is the
    /// only entry with a non-null Reflectivity. GalvanizedAlu has rows in MetalProperties but no
    /// entry here, so a color lookup for it finds nothing.
    /// </summary>
    private static readonly Dictionary<MetalType, (Vector3 Base, Vector3? Reflectivity)> MetalColors = new()
    {
        { MetalType.Aluminum, (new Vector3(0.957f), null) }, { MetalType.Chrome, (new Vector3(0.957f), null) },
        { MetalType.Copper, (new Vector3(0.737f, 0.314f, 0.184f), new Vector3(0.627f, 0.737f, 0.576f)) },
        { MetalType.Brass, (new Vector3(0.796f, 0.604f, 0.231f), null) },
        { MetalType.Bronze, (new Vector3(0.412f, 0.302f, 0.231f), null) },
        { MetalType.StainlessSteel, (new Vector3(0.745f, 0.737f, 0.729f), null) },
        { MetalType.Zinc, (new Vector3(0.647f, 0.678f, 0.694f), null) }
    };

    /// <summary>
    /// The key's finish is nullable. GalvanizedAlu and Zinc each have only a null-finish row, and
    /// every other metal has one row for each of the four finishes, 26 entries in all. A lookup for
    /// Zinc with a non-null finish therefore matches nothing, and neither does one for Aluminum
    /// with a null finish. For example, (Chrome, Polished) gives Metalness 1 and SpecularRoughness
    /// 0.92.
    /// </summary>
    private static readonly Dictionary<(MetalType Type, MetalFinishType? Finish), (
        double Metalness, double SpecularRoughness)> MetalProperties = new()
    {
        { (MetalType.Aluminum, MetalFinishType.Polished), (0.4, 1.0) },
        { (MetalType.Aluminum, MetalFinishType.Semipolished), (0.4, 0.3) },
        { (MetalType.Aluminum, MetalFinishType.Satin), (0.4, 0.22) }, { (MetalType.Aluminum, MetalFinishType.Brushed), (0, 0) },
        { (MetalType.GalvanizedAlu, null), (0, 0.25) },
        { (MetalType.Chrome, MetalFinishType.Polished), (1, 0.92) },
        { (MetalType.Chrome, MetalFinishType.Semipolished), (1, 0.5) },
        { (MetalType.Chrome, MetalFinishType.Satin), (1, 0.28) },
        { (MetalType.Chrome, MetalFinishType.Brushed), (0, 0.22) },
        { (MetalType.Copper, MetalFinishType.Polished), (0, 0.9) },
        { (MetalType.Copper, MetalFinishType.Semipolished), (0, 0.6) },
        { (MetalType.Copper, MetalFinishType.Satin), (0, 0.22) },
        { (MetalType.Copper, MetalFinishType.Brushed), (0, 0.28) },
        { (MetalType.Brass, MetalFinishType.Polished), (1, 0.9) },
        { (MetalType.Brass, MetalFinishType.Semipolished), (1, 0.6) },
        { (MetalType.Brass, MetalFinishType.Satin), (1, 0.22) },
        { (MetalType.Brass, MetalFinishType.Brushed), (0, 0.28) },
        { (MetalType.Bronze, MetalFinishType.Polished), (0.7, 0.9) },
        { (MetalType.Bronze, MetalFinishType.Semipolished), (0.7, 0.6) },
        { (MetalType.Bronze, MetalFinishType.Satin), (0.3, 0.25) },
        { (MetalType.Bronze, MetalFinishType.Brushed), (0.9, 0.28) },
        { (MetalType.StainlessSteel, MetalFinishType.Polished), (0.9, 0.9) },
        { (MetalType.StainlessSteel, MetalFinishType.Semipolished), (0.4, 0.3) },
        { (MetalType.StainlessSteel, MetalFinishType.Satin), (0.8, 0.22) },
        { (MetalType.StainlessSteel, MetalFinishType.Brushed), (0, 0.28) },
        { (MetalType.Zinc, null), (0, 0.15) } // Yes, no finish type
    };

    /// <summary>
    /// One row per topcoat, 4 entries. Custom holds zeros for Base, Specular and SpecularIor.
    /// Carpaint and Chrome share a SpecularIor of 1.00, while Matte has 0.31.
    /// </summary>
    private static readonly Dictionary<MetallicpaintTopcoatType, (
        double Base, double Specular, double SpecularIor)> MetallicPaintProperties = new()
    {
        { MetallicpaintTopcoatType.Carpaint, (0.20, 0.00, 1.00) },
        { MetallicpaintTopcoatType.Chrome, (0.78, 0.72, 1.00) },
        { MetallicpaintTopcoatType.Matte, (0.12, 0.72, 0.31) },
        { MetallicpaintTopcoatType.Custom, (0.00, 0.00, 0.00) }
    };

    /// <summary>
    /// Covers 3 types times 3 applications, 9 entries. AnisotropyRotation is non-zero only for the
    /// Plastictransparent rows, from 0.88 to 0.98. For solid plastic and vinyl it is 0.0. Vinyl
    /// Polished and Glossy carry identical values.
    /// </summary>
    private static readonly Dictionary<(PlasticvinylType Type, PlasticvinylApplicationType Application), (
        double Roughness, double Specular, double AnisotropyRotation)> PlasticVinylProperties = new()
    {
        { (PlasticvinylType.Plasticsolid, PlasticvinylApplicationType.Polished), (0.1, 0.98, 0.0) },
        { (PlasticvinylType.Plasticsolid, PlasticvinylApplicationType.Glossy), (0.1, 0.45, 0.0) },
        { (PlasticvinylType.Plasticsolid, PlasticvinylApplicationType.Matte), (0.15, 0.2, 0.0) },
        { (PlasticvinylType.Plastictransparent, PlasticvinylApplicationType.Polished), (0.15, 0.98, 0.98) },
        { (PlasticvinylType.Plastictransparent, PlasticvinylApplicationType.Glossy), (0.1, 0.45, 0.95) },
        { (PlasticvinylType.Plastictransparent, PlasticvinylApplicationType.Matte), (0.15, 0.2, 0.88) },
        { (PlasticvinylType.Vinyl, PlasticvinylApplicationType.Polished), (0.1, 0.47, 0.0) },
        { (PlasticvinylType.Vinyl, PlasticvinylApplicationType.Glossy), (0.1, 0.47, 0.0) },
        { (PlasticvinylType.Vinyl, PlasticvinylApplicationType.Matte), (0.08, 0.2, 0.0) }
    };

    /// <summary>
    /// Maps each of the 6 solid glass transmittance choices to a color. The numbers equal
    /// GlazingProperties entry for entry, so a change meant for both kinds of glass has to be made
    /// in each table.
    /// </summary>
    private static readonly Dictionary<SolidglassTransmittanceType, Vector3> SolidGlassColors = new()
    {
        { SolidglassTransmittanceType.Clear, new Vector3(0.858f, 0.893f, 0.879f) },
        { SolidglassTransmittanceType.Green, new Vector3(0.676f, 0.797f, 0.737f) },
        { SolidglassTransmittanceType.Gray, new Vector3(0.451f, 0.449f, 0.472f) },
        { SolidglassTransmittanceType.Blue, new Vector3(0.367f, 0.514f, 0.651f) },
        { SolidglassTransmittanceType.Bluegreen, new Vector3(0.654f, 0.788f, 0.772f) },
        { SolidglassTransmittanceType.Bronze, new Vector3(0.583f, 0.516f, 0.467f) }
    };

    /// <summary>
    /// Keyed by the application alone, 4 entries, with no stone type in the key. Polished gives the
    /// highest SpecularRoughness, 0.8, and Unfinished the lowest, 0.2.
    /// </summary>
    private static readonly Dictionary<StoneApplicationType, (
        double Roughness, double SpecularRoughness)> StoneProperties = new()
    {
        { StoneApplicationType.Polished, (0.15, 0.8) },
        { StoneApplicationType.Glossy, (0.13, 0.5) },
        { StoneApplicationType.Matte, (0.2, 0.43) },
        { StoneApplicationType.Unfinished, (0.1, 0.2) }
    };

    /// <summary>
    /// Covers 6 finishes times 3 applications, 18 entries. Every Flat row is (0.00, 0.00, 0.30), so
    /// the application changes nothing for flat paint. Eggshell keeps Roughness 0 and Specular 0.50
    /// and varies only SpecularRoughness. For example, (Gloss, Brush) gives Roughness 0.08,
    /// Specular 0.50 and SpecularRoughness 0.57, the largest value in the table.
    /// </summary>
    private static readonly Dictionary<(WallpaintFinishType Finish, WallpaintApplicationType Application), (
        double Roughness, double Specular, double SpecularRoughness)> WallPaintProperties = new()
    {
        // Flat paint
        { (WallpaintFinishType.Flat, WallpaintApplicationType.Roller), (0.00, 0.00, 0.30) },
        { (WallpaintFinishType.Flat, WallpaintApplicationType.Brush), (0.00, 0.00, 0.30) },
        { (WallpaintFinishType.Flat, WallpaintApplicationType.Spray), (0.00, 0.00, 0.30) },
        // Eggshell paint
        { (WallpaintFinishType.Eggshell, WallpaintApplicationType.Roller), (0.00, 0.50, 0.20) },
        { (WallpaintFinishType.Eggshell, WallpaintApplicationType.Brush), (0.00, 0.50, 0.22) },
        { (WallpaintFinishType.Eggshell, WallpaintApplicationType.Spray), (0.00, 0.50, 0.21) },
        // Platinum paint
        { (WallpaintFinishType.Platinum, WallpaintApplicationType.Roller), (0.03, 0.50, 0.28) },
        { (WallpaintFinishType.Platinum, WallpaintApplicationType.Brush), (0.12, 0.50, 0.34) },
        { (WallpaintFinishType.Platinum, WallpaintApplicationType.Spray), (0.12, 0.40, 0.30) },
        // Pearl paint
        { (WallpaintFinishType.Pearl, WallpaintApplicationType.Roller), (0.12, 0.50, 0.34) },
        { (WallpaintFinishType.Pearl, WallpaintApplicationType.Brush), (0.12, 0.50, 0.38) },
        { (WallpaintFinishType.Pearl, WallpaintApplicationType.Spray), (0.12, 0.50, 0.35) },
        // Semi-Gloss paint
        { (WallpaintFinishType.Semigloss, WallpaintApplicationType.Roller), (0.11, 0.50, 0.37) },
        { (WallpaintFinishType.Semigloss, WallpaintApplicationType.Brush), (0.08, 0.50, 0.44) },
        { (WallpaintFinishType.Semigloss, WallpaintApplicationType.Spray), (0.08, 0.50, 0.40) },
        // Gloss paint
        { (WallpaintFinishType.Gloss, WallpaintApplicationType.Roller), (0.08, 0.50, 0.52) },
        { (WallpaintFinishType.Gloss, WallpaintApplicationType.Brush), (0.08, 0.50, 0.57) },
        { (WallpaintFinishType.Gloss, WallpaintApplicationType.Spray), (0.08, 0.50, 0.54) }
    };

    /// <summary>
    /// Maps each of the 7 water tint presets to a color. A tint value that has no key here gives no
    /// color.
    /// </summary>
    private static readonly Dictionary<WaterTintEnableType, Vector3> WaterColors = new()
    {
        { WaterTintEnableType.Tropical, new Vector3(0.2f, 0.92f, 0.77f) },
        { WaterTintEnableType.Algae, new Vector3(0.412f, 0.49f, 0.27f) },
        { WaterTintEnableType.Murky, new Vector3(0.486f, 0.298f, 0.078f) },
        { WaterTintEnableType.Reflecting, new Vector3(0.059f, 0.071f, 0.007f) },
        { WaterTintEnableType.River, new Vector3(0.773f, 0.773f, 0.675f) },
        { WaterTintEnableType.Lake, new Vector3(0.098f, 0.137f, 0.019f) },
        { WaterTintEnableType.Ocean, new Vector3(0.141f, 0.357f, 0.314f) }
    };

    /// <summary>
    /// The default material that should be used if material is null
    /// </summary>
    public static readonly SceneMaterialId DefaultMaterialId = new RevitSceneMaterialId()
    {
        Id = ElementId.InvalidElementId.Value(),
        LinkId = ElementId.InvalidElementId.Value()
    };

    /// <summary>
    /// The default material, for rendering when a material cannot be exported.
    /// </summary>
    public static readonly MaterialData DefaultMaterial = new()
    {
        Name = "Default material",
        Appearance = new MaterialAppearance()
        {
            SurfaceType = "Generic",
            AlbedoColor = new Vector3(0.666f)
        }
    };
}
