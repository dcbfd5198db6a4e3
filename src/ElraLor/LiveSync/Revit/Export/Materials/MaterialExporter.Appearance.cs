/*
 * Converts Revit appearance assets into exportable MaterialData: decals go through
 * LoadDecalMaterial, and materials go through ImportMaterialFromAppearance and then
 * ImportAppearance. ImportAppearance picks a reader from readAssetMethods by the asset's schema
 * category, then fills in the name, description and keywords, and guesses a surface type. The
 * helpers read each asset property either as a plain colour or number or as a connected texture
 * asset (unified bitmap or bump map). They then turn the resulting TextureData into
 * TextureDeclarations, appending image processors to copies rather than editing the existing
 * declarations.
 */
using System.Numerics;
using Autodesk.Revit.DB.Visual;
using ElraLor.LiveSync.PluginBase;
using ElraLor.LiveSync.PluginBase.Export;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.PluginBase.Export.Materials.ImageProcessor;
using ElraLor.LiveSync.Revit.Export.Meshes;
using LiveSyncNET;
using MaterialAppearance = ElraLor.LiveSync.PluginBase.Export.Materials.MaterialAppearance;
using MaterialProperty = LiveSyncNET.MaterialProperty;

namespace ElraLor.LiveSync.Revit.Export.Materials;

public partial class MaterialExporter
{
    /// <summary>
    /// The name falls back to "Decal &lt;id&gt;" when the type name is null. For a linked document,
    /// FullName gets the document title in parentheses, e.g. "Poster (Site)", while Name stays
    /// "Poster".
    /// </summary>
    public MaterialData LoadDecalMaterial(Asset asset, ElementType assetType, Document document)
    {
        var materialData = ImportFromAssetDecalAppearance(asset);
        materialData.Name = assetType.Name ?? $"Decal {assetType.Id.Value()}";
        materialData.FullName = document.IsLinked ? materialData.Name + $" ({document.Title})" : materialData.Name;

        return materialData;
    }

    private MaterialData ImportMaterialFromAppearance(Asset appearance, Material revitMaterial, Document document)
    {
        // An asset with at most one property is replaced by the first library appearance asset
        // with the same name; if none matches, the original asset is used unchanged.
        if (appearance.Size <= 1)
            foreach (var projectAsset in document.Application.GetAssets(AssetType.Appearance))
                if (projectAsset != null && projectAsset.Name == appearance.Name)
                {
                    appearance = projectAsset;

                    break;
                }

        return ImportAppearance(appearance, revitMaterial.Name);
    }

    private MaterialData ImportAppearance(Asset appearance, string name)
    {
        var category = GetMaterialCategory(appearance);

        // TryGetValue leaves readAssetMethod null for a category without a reader, so the result
        // is then an empty MaterialData with a fresh appearance.
        readAssetMethods.TryGetValue(category, out var readAssetMethod);
        var result = readAssetMethod?.Invoke(appearance) ?? new MaterialData { Appearance = new MaterialAppearance() };

        result.Name = name;
        result.Description = appearance.Get("description")?.AsString();

        // Both the "keywords" and "keyword" properties are read and split on ':', and Union drops
        // duplicates, e.g. "wood:oak" and "oak" give wood and oak.
        var keywords = Enumerable.Empty<string>();
        foreach (var keywordProperty in new[] { "keywords", "keyword" })
        {
            var keywordsString = appearance.Get(keywordProperty)?.AsString();
            if (keywordsString != null) keywords = keywords.Union(keywordsString.Split(':'));
        }

        // Asset keywords are inserted ahead of any the reader already added; empty segments, such
        // as from "a::b", are skipped.
        result.Keywords.InsertRange(0, keywords.Where(s => !string.IsNullOrEmpty(s)));
        // A surface type is guessed only when the reader left it blank.
        if (string.IsNullOrWhiteSpace(result.Appearance.SurfaceType)) result.Appearance.SurfaceType = GuessSurfaceType(result);

        return result;
    }

    private string GetMaterialCategory(AssetProperties appearance)
    {
        // A trailing "Schema" is stripped from the base schema value, so "GenericSchema" becomes
        // "Generic".
        var category = appearance.Get(SchemaCommon.BaseSchema)?.AsString();
        if (category != null)
        {
            if (category.EndsWith("Schema"))
                category = category[..^"Schema".Length];

            return category;
        }

        // Without a base schema, the first fallback property present on the asset decides the
        // category; if none is present, "Generic" is used.
        foreach (var (propName, res) in schemaDetectionFallbackProperties)
            if (appearance.Get(propName) != null)
                return res;

        return "Generic";
    }

    private static string? GuessSurfaceType(MaterialData materialData)
    {
        var materialTypes = new[]
        {
            LiveSyncNET.MaterialAsset.TypeGlass, LiveSyncNET.MaterialAsset.TypeWater, LiveSyncNET.MaterialAsset.TypeConcrete, LiveSyncNET.MaterialAsset.TypeMetal, LiveSyncNET.MaterialAsset.TypeWood, LiveSyncNET.MaterialAsset.TypeBrick,
            LiveSyncNET.MaterialAsset.TypeCeramic, LiveSyncNET.MaterialAsset.TypeFabric, LiveSyncNET.MaterialAsset.TypePlastic, LiveSyncNET.MaterialAsset.TypeMasonry, LiveSyncNET.MaterialAsset.TypeStone, LiveSyncNET.MaterialAsset.TypeGrass
        };

        // Candidate words are the name, the keywords and the description; null entries are skipped
        // by the check below.
        var words = materialData.Keywords.Prepend(materialData.Name).Append(materialData.Description);

        // Types are tested in array order, so a material whose words match both the glass and the
        // wood types gets the glass type, because TypeGlass comes first.
        return materialTypes.FirstOrDefault(type => words.Any(word => word != null && word.Contains(type, StringComparison.InvariantCultureIgnoreCase)));
    }

    private TextureData? GetTexture(Asset asset)
    {
        var category = asset.Get(SchemaCommon.BaseSchema)?.AsString();

        // Only unified bitmaps and bump maps produce textures; any other schema yields null.
        return category switch
        {
            "UnifiedBitmapSchema" => GetUnifiedBitmap(asset),
            "BumpMapSchema" => GetBumpMap(asset),
            _ => null
        };
    }

    private TextureData? GetTexture(AssetProperty? property)
    {
        if (property == null) return null;

        // Only the first connected Asset is used, and any later ones are ignored.
        foreach (var connectedAsset in property.GetAllConnectedProperties().OfType<Asset>()) return GetTexture(connectedAsset);

        return null;
    }

    /// <summary>
    /// The height texture's fields are copied into a NormalTextureData with IsHeightMap set, so
    /// ToTextureDeclaration marks it for conversion to a normal map.
    /// </summary>
    private NormalTextureData? GetHeightTexture(AssetProperty? property, double amount)
    {
        var heightMap = GetTexture(property);
        if (heightMap == null) return null;

        return new NormalTextureData
        {
            Path = heightMap.Path,
            Transformation = heightMap.Transformation,
            Brightness = heightMap.Brightness,
            Invert = heightMap.Invert,

            IsHeightMap = true,
            Amount = amount
        };
    }

    /// <summary>
    /// A connected asset takes precedence over the colour, which is then returned as the zero
    /// vector. If the connected asset is not a supported texture, the whole result is null, with no
    /// fallback to the colour.
    /// </summary>
    private (Vector3, TextureData?)? GetColorOrTexture(AssetProperty? property)
    {
        if (property == null) return null;

        var connectedProperty = property.GetSingleConnectedAsset();
        if (connectedProperty == null) return (property.AsColor(), null);

        var texture = GetTexture(connectedProperty);
        if (texture == null) return null;

        return (default, texture);
    }

    /// <summary>
    /// Unlike GetColorOrTexture, the colour is always read, and the texture is an optional extra.
    /// </summary>
    private (Vector3, TextureData?)? GetColorAndTexture(AssetProperty? property)
    {
        if (property == null) return null;

        var texture = property.GetSingleConnectedAsset() is { } asset ? GetTexture(asset) : null;

        return (property.AsColor(), texture);
    }

    /// <summary>
    /// Uses the same precedence as GetColorOrTexture: a connected asset wins with the number 0, and
    /// an unsupported connected asset gives null.
    /// </summary>
    private (double, TextureData?)? GetDoubleOrTexture(AssetProperty? property)
    {
        if (property == null) return null;

        var connectedProperty = property.GetSingleConnectedAsset();
        if (connectedProperty == null) return (property.AsDouble(), null);

        var texture = GetTexture(connectedProperty);
        if (texture == null) return null;

        return (0, texture);
    }

    /// <summary>
    /// The number is always read, and the texture is optional.
    /// </summary>
    private (double, TextureData?)? GetDoubleAndTexture(AssetProperty? property)
    {
        if (property == null) return null;

        var texture = property.GetSingleConnectedAsset() is { } asset ? GetTexture(asset) : null;

        return (property.AsDouble(), texture);
    }

    private static TextureDeclaration? ToTextureDeclaration(TextureData? texture, bool grayScale = false)
    {
        if (texture == null) return null;

        // A brightness/invert processor is created only when brightness differs from 1 or invert
        // is set, so an unmodified texture starts with an empty processor list.
        var defaultImageProcessor = texture.Brightness.Equals(1.0) && !texture.Invert ? null : new DefaultImageProcessor { Brightness = texture.Brightness, Invert = texture.Invert };

        var result = new TextureDeclaration
        {
            Image = new TextureImageDeclaration
            {
                Path = texture.Path,
                ConvertToNormalMap = texture is NormalTextureData { IsHeightMap: true },
                RelativeHeight = (texture as NormalTextureData)?.RelativeHeight,
                ProcessBeforeNormalMap = defaultImageProcessor is not null ? [defaultImageProcessor] : ArrayWithValueEquality.Create<ImageProcessor>([])
            },
            Transformation = texture.Transformation
        };

        // Processors end up in the order brightness/invert, then the normal-map fix for real
        // normal maps (not height maps), then grayscale.
        if (texture is NormalTextureData { IsHeightMap: false }) result = AddImageProcessor(result, new FixNormalMapImageProcessor());

        if (grayScale) result = AddImageProcessor(result, new GrayscaleImageProcessor());

        return result;
    }

    public static TextureDeclaration? AddImageProcessor(TextureDeclaration? texture, ImageProcessor imageProcessor)
    {
        if (texture is null) return null;

        // The declaration and its image are copied, and the processor list is rebuilt with the new
        // processor appended at the end, so the input declaration keeps its own list.
        var textureDeclarationNew = texture with { };
        var textureImageDeclarationNew = texture.Image with { };

        var processBeforeNormalMap = new List<ImageProcessor>();
        foreach (var beforeNormalMapProcessor in texture.Image.ProcessBeforeNormalMap) processBeforeNormalMap.Add(beforeNormalMapProcessor);

        processBeforeNormalMap.Add(imageProcessor);

        textureImageDeclarationNew.ProcessBeforeNormalMap = ArrayWithValueEquality.Create(processBeforeNormalMap.ToArray());

        textureDeclarationNew.Image = textureImageDeclarationNew;

        return textureDeclarationNew;
    }

    private static void SetNormalMap(MaterialAppearance result, NormalTextureData? texture)
    {
        result.NormalMap = ToTextureDeclaration(texture);

        // Bump is null whenever there is no bump texture.
        result.Bump = texture?.Amount;
    }

    private static void ApplyTintToAlbedo(MaterialAppearance result, Vector3? tint)
    {
        if (!tint.HasValue) return;

        // The colour is tinted component-wise. A null AlbedoMap stays null because
        // AddImageProcessor returns null for it.
        if (result.AlbedoColor != null) result.AlbedoColor *= tint;

        result.AlbedoMap = AddImageProcessor(result.AlbedoMap, new TintImageProcessor { Color = tint.Value });
    }

    private static void SetReflectivity(MaterialAppearance result, double reflectivityAt0Deg, double reflectivityAt90Deg)
    {
        // The result is weighted 90/10 toward the head-on value; e.g. 0.5 at 0° and 1.0 at 90°
        // give 0.55.
        result.Reflectiveness = 0.9 * reflectivityAt0Deg + 0.1 * reflectivityAt90Deg;
    }

    private MaterialData ImportFromAssetDecalAppearance(Asset appearance)
    {
        var materialData = new MaterialData
        {
            Appearance = new MaterialAppearance()
        };

        var result = materialData.Appearance;

        var diffuseTexture = GetTexture(appearance.Get("decApp_diffuse"));

        // Missing properties fall back to neutral values: zero for amounts, 6500 for colour
        // temperature and white for the filter colour.
        var reflectivityAt0Deg = appearance.Get("decApp_reflectivity_at_0deg")?.AsDouble() ?? 0.0;
        var reflectivityAt90Deg = appearance.Get("decApp_reflectivity_at_90deg")?.AsDouble() ?? 0.0;

        var transparency = appearance.Get("decApp_transparency")?.AsDouble() ?? 0.0;
        var glossiness = appearance.Get("decApp_glossiness")?.AsDouble() ?? 0.0;

        var selfIllumColorTemperature = appearance.Get("decApp_self_illum_color_temperature")?.AsDouble() ?? 6500;
        var selfIllumFilterMap = appearance.Get("decApp_self_illum_filter_map")?.AsColor() ?? Vector3.One;
        var selfIllumLuminance = appearance.Get("decApp_self_illum_luminance")?.AsDouble() ?? 0.0;

        var cutoutMap = GetTexture(appearance.Get("decApp_cutout_opacity"));

        var bumpAmount = appearance.Get("decApp_bump_amount")?.AsDouble() ?? 0.0;
        var bumpMap = GetHeightTexture(appearance.Get("decApp_bump_map"), bumpAmount);

        // Without a diffuse texture, the decal gets a plain white albedo.
        if (diffuseTexture != null)
            result.AlbedoMap = ToTextureDeclaration(diffuseTexture);
        else
            result.AlbedoColor = Vector3.One;

        SetReflectivity(result, reflectivityAt0Deg, reflectivityAt90Deg);
        // For example, transparency 0.3 gives alpha 0.7, and glossiness 0.8 gives roughness 0.2.
        result.Alpha = 1.0 - transparency;
        result.Roughness = 1.0 - glossiness;

        // Emission is set only for positive luminance. Luminance is divided by 1000, so 1500 gives
        // 1.5, and the emissive colour is the filter colour multiplied by the temperature colour.
        if (selfIllumLuminance > 0)
        {
            result.Emissiveness = selfIllumLuminance / 1000.0;
            var temperatureColor = ColorTools.ConvertColorTemperatureToRgb(selfIllumColorTemperature);
            result.EmissiveColor = selfIllumFilterMap * temperatureColor;
        }

        // The cutout opacity texture becomes the alpha map, which is null when the asset has none.
        result.AlphaMap = ToTextureDeclaration(cutoutMap);
        SetNormalMap(result, bumpMap);

        return materialData;
    }
}
