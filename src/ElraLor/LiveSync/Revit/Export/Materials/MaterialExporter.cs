/*
 * Builds renderer-neutral MaterialData records from Revit materials, category line colours and
 * appearance assets. LoadAppearanceMaterial hands a non-null asset to
 * ImportMaterialFromAppearance, then fills in a fallback colour and a display name. Per-schema
 * importers are registered by schema name in a dictionary built in the constructor. The ceramic
 * and concrete importers shown here start from ImportFromRenderMaterial, then set albedo, tint,
 * normal map, roughness, reflectivity and keywords, in that order. Texture paths from assets all
 * pass through the injected ITextureFileFinder before they are stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using LiveSyncNET;
using Microsoft.Extensions.Logging;
using RevitColorExtensions = ElraLor.LiveSync.Revit.Export.ColorExtensions;

namespace ElraLor.LiveSync.Revit.Export.Materials;

/// <summary>
/// Imports appearance assets.
/// </summary>
public partial class MaterialExporter
{
    private readonly ILogger<MaterialExporter> logger;
    private readonly ITextureFileFinder fileFinder;
    /// <summary>
    /// Maps a schema name to the method that reads an asset of that schema; each key is a fixed
    /// string and each importer is a method of this class.
    /// </summary>
    private readonly Dictionary<string, Func<Asset, MaterialData>> readAssetMethods;
    /// <summary>
    /// Pairs a property name with a schema key from readAssetMethods; the fourteen entries cover
    /// the non-Prism schemas only, so no Prism schema can be reached through this list.
    /// </summary>
    private readonly List<(string, string)> schemaDetectionFallbackProperties;

    /// <summary>
    /// Both dependencies are stored as given, and both lookup tables are filled here once, so every
    /// later call on this instance shares the same tables.
    /// </summary>
    public MaterialExporter(ILogger<MaterialExporter> logger, ITextureFileFinder fileFinder)
    {
        this.logger = logger;
        this.fileFinder = fileFinder;

        readAssetMethods = new Dictionary<string, Func<Asset, MaterialData>>
        {
            { "Generic", ImportFromAssetGeneric },
            { "Glazing", ImportFromAssetGlazing },
            { "MasonryCMU", ImportFromAssetMasonry },
            { "Hardwood", ImportFromAssetHardwood },
            { "Ceramic", ImportFromAssetCeramic },
            { "Concrete", ImportFromAssetConcrete },
            { "Metal", ImportFromAssetMetal },
            { "MetallicPaint", ImportFromAssetMetallicPaint },
            { "PlasticVinyl", ImportFromAssetPlasticVinyl },
            { "SolidGlass", ImportFromAssetSolidGlass },
            { "Stone", ImportFromAssetStone },
            { "WallPaint", ImportFromAssetWallPaint },
            { "Water", ImportFromAssetWater },
            { "Mirror", ImportFromAssetMirror },
            { "PrismLayered", ImportFromPrismLayered },
            { "PrismMetal", ImportFromPrismMetal },
            { "PrismOpaque", ImportFromPrismOpaque },
            { "PrismTransparent", ImportFromPrismTransparent },
            { "PrismWood", ImportFromPrismWood },
            { "PrismGlazing", ImportFromPrismGlazing }
        };

        schemaDetectionFallbackProperties =
        [
            ("generic_diffuse", "Generic"),
            ("glazing_transmittance_color", "Glazing"),
            ("masonrycmu_color", "MasonryCMU"),
            ("hardwood_color", "Hardwood"),
            ("ceramic_color", "Ceramic"),
            ("concrete_color", "Concrete"),
            ("metal_color", "Metal"),
            ("metallicpaint_base_color", "MetallicPaint"),
            ("plasticvinyl_color", "PlasticVinyl"),
            ("solidglass_transmittance", "SolidGlass"),
            ("stone_color", "Stone"),
            ("wallpaint_color", "WallPaint"),
            ("water_tint_color", "Water"),
            ("mirror_tintcolor", "Mirror"),
        ];
    }

    /// <summary>
    /// Builds a material holding only a name and an albedo taken from the category's line colour;
    /// for a category named Walls the name is "Edge material for Walls".
    /// </summary>
    public MaterialData LoadEdgeMaterial(Category category)
    {
        return new MaterialData
        {
            Name = "Edge material for " + category.Name,
            Appearance = new MaterialAppearance
            {
                AlbedoColor = RevitColorExtensions.ToVector(category.LineColor)
            }
        };
    }

    /// <summary>
    /// A null asset yields a bare material named after the Revit material, so the colour fallback
    /// and naming below still run on it.
    /// </summary>
    public MaterialData LoadAppearanceMaterial(Asset asset, Material material, Document document)
    {
        var materialData = asset != null
            ? ImportMaterialFromAppearance(asset, material, document)
            : new MaterialData { Name = material.Name, Appearance = new MaterialAppearance() };

        // The material's own colour is used only when the import produced neither an albedo colour
        // nor an albedo map, and only if Revit reports that colour as valid.
        if (materialData.Appearance.AlbedoColor == null && materialData.Appearance.AlbedoMap == null && material.Color.IsValid)
        {
            materialData.Appearance.AlbedoColor = RevitColorExtensions.ToVector(material.Color);
        }

        // Linked documents get their title appended so same-named materials from different files
        // stay apart, e.g. "Brick" from a linked document titled "Site" becomes "Brick (Site)";
        // host materials keep the plain name.
        materialData.FullName = document.IsLinked ? materialData.Name + " (" + document.Title + ")" : materialData.Name;
        return materialData;
    }

    /// <summary>
    /// Reads the generic bump map properties and returns null when no bitmap path is set, since a
    /// missing property and an empty string both collapse to "".
    /// </summary>
    private NormalTextureData GetBumpMap(Asset asset)
    {
        var bumpmapPath = (asset.Get(BumpMap.BumpmapBitmap)?.AsString() ?? string.Empty);

        if (bumpmapPath == "")
        {
            return null;
        }

        // The 0.0833… default is one twelfth of a foot, i.e. one inch, used for the depth and for
        // both real-world scales.
        var bumpmapDepth = asset.Get(BumpMap.BumpmapDepth)?.AsDistance() ?? 0.08333333333333333; // Feet
        var bumpmapNormalScale = asset.Get(BumpMap.BumpmapNormalScale)?.AsDouble() ?? 1.0;
        var bumpmapType =
            asset.Get(BumpMap.BumpmapType)?.AsEnum<BumpmapType>() ?? BumpmapType.BumpmapTypeBump;
        var bumpmapUScale = asset.Get("texture_UScale", "bumpmap_UScale")?.AsDouble();
        var bumpmapVScale = asset.Get("texture_VScale", "bumpmap_VScale")?.AsDouble();
        var bumpmapUVScale = asset.Get("texture_UVScale")?.AsDouble();
        var bumpmapWAngle = asset.Get(BumpMap.TextureWAngle, "bumpmap_WAngle")?.AsDouble() ?? 0.0;
        var bumpmapUOffset = asset.Get("texture_UOffset", "bumpmap_UOffset")?.AsDouble();
        var bumpmapVOffset = asset.Get("texture_VOffset", "bumpmap_VOffset")?.AsDouble();
        var bumpmapRealWorldScaleX = asset.Get(BumpMap.TextureRealWorldScaleX, "bumpmap_RealWorldScaleX")?.AsDistance() ?? 0.08333333333333333;
        var bumpmapRealWorldScaleY = asset.Get(BumpMap.TextureRealWorldScaleY, "bumpmap_RealWorldScaleY")?.AsDistance() ?? 0.08333333333333333;
        var bumpmapRealWorldOffsetX = asset.Get(BumpMap.TextureRealWorldOffsetX, "bumpmap_RealWorldOffsetX")?.AsDistance() ?? 0.0;
        var bumpmapRealWorldOffsetY = asset.Get(BumpMap.TextureRealWorldOffsetY, "bumpmap_RealWorldOffsetY")?.AsDistance() ?? 0.0;
        var bumpmapURepeat = asset.Get(BumpMap.TextureURepeat, "bumpmap_URepeat")?.AsBoolean();
        var bumpmapVRepeat = asset.Get(BumpMap.TextureVRepeat, "bumpmap_VRepeat")?.AsBoolean();

        // The stored path is whatever the file finder returns for the raw asset string, not the
        // string itself.
        var path = fileFinder.FixTexturePath(bumpmapPath);
        // Real-world sizes become UV repeats by inversion: a scale of 1/12 ft gives ScaleU = 12,
        // and a W angle of 90 degrees becomes π/2 radians.
        var transformation = new TextureTransformation
        {
            ScaleU = 1.0 / bumpmapRealWorldScaleX,
            ScaleV = 1.0 / bumpmapRealWorldScaleY,
            OffsetU = bumpmapRealWorldOffsetX,
            OffsetV = bumpmapRealWorldOffsetY,
            RotationAngle = bumpmapWAngle / 180.0 * Math.PI
        };

        // A bump-type map is flagged as a height map with amount 1.0, while other bump types use
        // the asset's normal scale as amount. RelativeHeight divides depth by each real-world
        // scale, so the one-inch defaults give (1, 1).
        var normalData = new NormalTextureData
        {
            Path = path,
            Transformation = transformation,
            IsHeightMap = bumpmapType == BumpmapType.BumpmapTypeBump,
            Amount = bumpmapType == BumpmapType.BumpmapTypeBump ? 1.0 : bumpmapNormalScale,
            RelativeHeight = new Vector2((float)(bumpmapDepth / bumpmapRealWorldScaleX), (float)(bumpmapDepth / bumpmapRealWorldScaleY))
        };
        return normalData;
    }

    /// <summary>
    /// Ceramic starts from the shared render-material data and its tint, then layers albedo, tint,
    /// a normal map, surface constants from CeramicProperties and keywords onto it.
    /// </summary>
    private MaterialData ImportFromAssetCeramic(Asset appearance)
    {
        var materialData = ImportFromRenderMaterial(appearance, out var tintColor);
        var material = materialData.Appearance;

        var ceramicType = appearance.Get(Ceramic.CeramicType)?.AsEnum<CeramicType>() ?? CeramicType.Porcelain;
        var ceramicColorByObject = appearance.Get(Ceramic.CeramicColorByObject)?.AsBoolean();
        // When GetColorOrTexture yields null, the albedo falls back to white with no map.
        var (albedoColor, albedoMap) = GetColorOrTexture(appearance.Get(Ceramic.CeramicColor)) ?? (Vector3.One, null);
        var ceramicApplication = appearance.Get(Ceramic.CeramicApplication)?.AsEnum<CeramicApplicationType>() ?? CeramicApplicationType.Glazed;

        var bump = appearance.Get(Ceramic.CeramicBump)?.AsEnum<CeramicBumpType>() ?? CeramicBumpType.None;
        // A bump texture is read only when the bump type is Custom; every other bump type leaves
        // normalMapData null whatever the amount.
        var bumpMap = bump == CeramicBumpType.Custom
            ? GetTexture(appearance.Get(Ceramic.CeramicBumpMap))
            : null;
        var bumpAmount = appearance.Get(Ceramic.CeramicBumpAmount)?.AsDouble() ?? 0.05;
        NormalTextureData normalMapData = null;
        if (bumpMap != null)
        {
            normalMapData = new NormalTextureData
            {
                Path = bumpMap.Path,
                Transformation = bumpMap.Transformation,
                Brightness = bumpMap.Brightness,
                Invert = bumpMap.Invert,
                IsHeightMap = true,
                Amount = bumpAmount
            };
        }

        var pattern = appearance.Get(Ceramic.CeramicPattern)?.AsEnum<CeramicPatternType>() ?? CeramicPatternType.None;
        var patternMap = pattern == CeramicPatternType.Custom
            ? GetTexture(appearance.Get(Ceramic.CeramicPatternMap))
            : null;
        var patternAmount = appearance.Get(Ceramic.CeramicPatternAmount)?.AsDouble() ?? 0.25;
        NormalTextureData patternNormalMapData = null;
        if (patternMap != null)
        {
            // The pattern strength is halved, so the default pattern amount of 0.25 becomes 0.125.
            patternNormalMapData = new NormalTextureData
            {
                Path = patternMap.Path,
                Transformation = patternMap.Transformation,
                Brightness = patternMap.Brightness,
                Invert = patternMap.Invert,
                IsHeightMap = true,
                Amount = patternAmount * 0.5
            };
        }

        material.SurfaceType = MaterialAsset.TypeCeramic;
        // Albedo is a map or a colour, never both; the tint is applied after whichever was set.
        if (albedoMap != null)
        {
            material.AlbedoMap = ToTextureDeclaration(albedoMap);
        }
        else
        {
            material.AlbedoColor = albedoColor;
        }
        ApplyTintToAlbedo(material, tintColor);

        // A custom pattern takes precedence over a custom bump, since only one normal map can be
        // set; with neither, the call receives null.
        SetNormalMap(material, patternNormalMapData ?? normalMapData);

        // Roughness is the complement of the table's glossiness, e.g. glossiness 0.9 gives
        // roughness 0.1; combinations missing from the table leave roughness and reflectivity
        // unchanged.
        if (CeramicProperties.TryGetValue((ceramicType, ceramicApplication), out var parameters))
        {
            material.Roughness = 1.0 - parameters.glossiness;
            SetReflectivity(material, parameters.eta, parameters.k);
        }

        if (ceramicType == CeramicType.Porcelain)
        {
            materialData.AddKeyword("porcelain");
        }

        // Only these three application types add a keyword; any other value adds none.
        switch (ceramicApplication)
        {
            case CeramicApplicationType.Glazed:
                materialData.AddKeyword("glazed");
                break;
            case CeramicApplicationType.Satin:
                materialData.AddKeyword("satin");
                break;
            case CeramicApplicationType.Matte:
                materialData.AddKeyword("matte");
                break;
        }

        return materialData;
    }

    /// <summary>
    /// Concrete follows the same pattern as ceramic, but the finish type chooses the normal map and
    /// the finish and sealant pair chooses the surface constants.
    /// </summary>
    private MaterialData ImportFromAssetConcrete(Asset appearance)
    {
        var materialData = ImportFromRenderMaterial(appearance, out var tintColor);
        var material = materialData.Appearance;

        var finishType = appearance.Get(Concrete.ConcreteFinish)?.AsEnum<ConcreteFinishType>() ?? ConcreteFinishType.Standard;
        var bumpAmount = appearance.Get(Concrete.ConcreteBumpAmount)?.AsDouble() ?? 1.0;
        // The bump amount is halved before use, so the default 1.0 becomes 0.5; this map is
        // applied only for the DirectNoise finish.
        var normalMapData = GetHeightTexture(appearance.Get(Concrete.ConcreteBumpMap), bumpAmount / 2.0);
        var sealant = appearance.Get(Concrete.ConcreteSealant)?.AsEnum<ConcreteSealantType>() ?? ConcreteSealantType.None;
        var concreteColorByObject = appearance.Get("concrete_color_by_object")?.AsBoolean();
        // Without a readable colour or texture the albedo defaults to a uniform grey of 0.471 on
        // each channel.
        var (albedoColor, albedoMap) = GetColorOrTexture(appearance.Get(Concrete.ConcreteColor)) ?? (new Vector3(0.471f), null);
        var brightmode = appearance.Get(Concrete.ConcreteBrightmode)?.AsEnum<ConcreteBrightmodeType>() ?? ConcreteBrightmodeType.UsePhysDays;
        var reflectivityOverlay = GetTexture(appearance.Get(Concrete.ConcreteBmMap));

        // The lookup result is kept in a flag because it gates both the broom normal-map strength
        // and the roughness and reflectivity block further down.
        var hasParameters = ConcreteProperties.TryGetValue((finishType, sealant), out var parameters);

        material.SurfaceType = MaterialAsset.TypeConcrete;

        if (albedoMap != null)
        {
            material.AlbedoMap = ToTextureDeclaration(albedoMap);
        }
        else
        {
            material.AlbedoColor = albedoColor;
        }

        ApplyTintToAlbedo(material, tintColor);

        switch (finishType)
        {
            case ConcreteFinishType.BroomStraight:
                // Broom finishes use a named texture from the asset with an identity transform;
                // the strength is the table's noise divided by 100, so a noise of 50 gives 0.5,
                // and 1.0 without a table entry.
                SetNormalMap(material, new NormalTextureData
                {
                    IsHeightMap = true,
                    Amount = hasParameters ? parameters.noise.Value / 100.0 : 1.0,
                    Path = fileFinder.FixTexturePath(appearance.Get("broom_straight")?.AsString()),
                    Transformation = TextureTransformation.Identity
                });
                break;
            case ConcreteFinishType.BroomCurved:
                SetNormalMap(material, new NormalTextureData
                {
                    IsHeightMap = true,
                    Amount = hasParameters ? parameters.noise.Value / 100.0 : 1.0,
                    Path = fileFinder.FixTexturePath(appearance.Get("broom_curved")?.AsString()),
                    Transformation = TextureTransformation.Identity
                });
                break;
            case ConcreteFinishType.DirectNoise:
                SetNormalMap(material, normalMapData);
                break;
        }

        // Runs only for finish and sealant pairs found in ConcreteProperties; roughness is one
        // minus the table's glossiness.
        if (hasParameters)
        {
            material.Roughness = 1.0 - parameters.glossiness;
            SetReflectivity(material, parameters.eta, parameters.k);
        }

        // This step comes after the table-driven block, so in this mode the overlay texture
        // becomes the reflectivity map and the scalar Reflectiveness is cleared last.
        if (brightmode == ConcreteBrightmodeType.UseDiffuseMap)
        {
            material.ReflectivityMap = ToTextureDeclaration(reflectivityOverlay, true);
            material.Reflectiveness = null;
        }

        // Only epoxy and acrylic sealants add a keyword; none is added when there is no sealant.
        switch (sealant)
        {
            case ConcreteSealantType.Epoxy:
                materialData.AddKeyword("sealant-epoxy");
                break;
            case ConcreteSealantType.Acrylic:
                materialData.AddKeyword("sealant-acrylic");
                break;
        }

        // Standard and DirectNoise finishes add no keyword; the four other finishes handled here
        // each add one.
        switch (finishType)
        {
            case ConcreteFinishType.BroomStraight:
                materialData.AddKeyword("broom-straight");
                break;
            case ConcreteFinishType.BroomCurved:
                materialData.AddKeyword("broom-curved");
                break;
            case ConcreteFinishType.Smoothed:
                materialData.AddKeyword("smoothed");
                break;
            case ConcreteFinishType.Polished:
                materialData.AddKeyword("polished");
                break;
        }

        return materialData;
    }
}
