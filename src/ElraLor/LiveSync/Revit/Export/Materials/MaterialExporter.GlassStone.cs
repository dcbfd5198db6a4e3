/*
 * Turns Revit appearance assets of the prism transparent, prism wood, solid glass and stone
 * schemas into MaterialData, and builds TextureData from unified bitmap assets. The prism readers
 * start from ImportFromPrismCommon and then change a few fields. The solid glass and stone readers
 * start from ImportFromRenderMaterial, which supplies an empty appearance and an optional tint.
 * They then fill in albedo, roughness, reflectivity and normal maps, apply the tint once albedo is
 * chosen, and add keywords that name the preset options picked in the asset.
 */
using System.Numerics;
using ElraLor.LiveSync.PluginBase.Diagnostics;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.Revit.Export.Textures;
using LiveSyncNET;
using Autodesk.Revit.DB.Visual;
using ElraLor.LiveSync.PluginBase.Extensions;

namespace ElraLor.LiveSync.Revit.Export.Materials;

/// <summary>
/// Converts Revit native materials to LiveSync materials.
/// </summary>
public partial class MaterialExporter
{
    /// <summary>
    /// Builds on the common prism result and replaces its albedo and alpha. A missing transparent
    /// color falls back to white, and a missing roughness falls back to 0.2.
    /// </summary>
    private MaterialData ImportFromPrismTransparent(Asset appearance)
    {
        var result = ImportFromPrismCommon(appearance);
        var material = result.Appearance;

        var (color, texture) = GetColorOrTexture(appearance.Get(AdvancedTransparent.TransparentColor)) ?? (Vector3.One, null);

        var ior = appearance.Get(AdvancedTransparent.TransparentIor)?.AsDouble();
        var distance = appearance.Get(AdvancedTransparent.TransparentDistance)?.AsDistance();

        var (roughness, roughnessMap) = GetDoubleOrTexture(appearance.Get(AdvancedTransparent.SurfaceRoughness)) ?? (0.2, null);

        // A color texture takes precedence over the plain color. AlbedoColor is reset to default
        // so that no color left over from the common import is kept alongside the map.
        if (texture is not null)
        {
            material.AlbedoMap = ToTextureDeclaration(texture, false);
            material.AlbedoColor = default;
        }
        else
        {
            material.AlbedoMap = null;
            material.AlbedoColor = color;
        }

        // A roughness map has no single value to use, so a fixed 0.1 is written instead. A scalar
        // roughness is mapped from 0..1 onto 0.1..1, so the default 0.2 gives 0.28 and 1.0 gives
        // 1.0.
        if (roughnessMap is not null)
        {
            material.Alpha = 0.1f;
        }
        else
        {
            material.Alpha = roughness * 0.9 + 0.1d;
        }

        // Reflectivity comes from fixed arguments and ignores every asset parameter read above.
        SetReflectivity(material, 0.1, 0.5);

        return result;
    }

    /// <summary>
    /// Identical to the common prism import except that the surface type is set to wood.
    /// </summary>
    private MaterialData ImportFromPrismWood(Asset appearance)
    {
        var result = ImportFromPrismCommon(appearance);
        result.Appearance.SurfaceType = MaterialAsset.TypeWood;
        return result;
    }

    /// <summary>
    /// Returns an appearance with nothing set, for the generic-schema readers to fill in. The tint
    /// is null when the toggle is off or absent. When the toggle is on but no color is stored, it
    /// becomes a uniform gray of 0.315 in every channel.
    /// </summary>
    private MaterialData ImportFromRenderMaterial(Asset appearance, out Vector3? tintColor)
    {
        var result = new MaterialData { Appearance = new MaterialAppearance() };
        // Warning! If this flag is off we should not apply the color
        var tintEnabled = appearance.Get(Generic.CommonTintToggle)?.AsBoolean() ?? false;
        tintColor = tintEnabled ? appearance.Get(Generic.CommonTintColor)?.AsColor() ?? new Vector3(0.315f) : null;

        return result;
    }

    private MaterialData ImportFromAssetSolidGlass(Asset appearance)
    {
        var result = ImportFromRenderMaterial(appearance, out var tintColor);
        var material = result.Appearance;

        var colorByObject = appearance.Get(SolidGlass.SolidglassColorByObject)?.AsBoolean() ?? false;
        var transmittance = appearance.Get(SolidGlass.SolidglassTransmittance)?.AsEnum<SolidglassTransmittanceType>() ?? SolidglassTransmittanceType.Clear;
        // This fallback color is only used when transmittance is Custom and no color texture is
        // present.
        var (customColor, customColorTexture) = GetColorOrTexture(appearance.Get(SolidGlass.SolidglassTransmittanceCustomColor)) ??
                                                (new Vector3(0.865f, 0.91f, 0.866f), null);

        var reflectance = appearance.Get(SolidGlass.SolidglassReflectance)?.AsDouble() ?? 0.15;
        var refractionIor = appearance.Get(SolidGlass.SolidglassRefractionIor)?.AsDouble() ?? 1.55;

        var falloffDistance = appearance.Get("solidglass_refr_falloff_distance")?.AsDistance() ?? 0;
        var glossiness = appearance.Get(SolidGlass.SolidglassGlossiness)?.AsDouble() ?? 0.0;

        var bumpEnable = appearance.Get(SolidGlass.SolidglassBumpEnable)?.AsEnum<SolidglassBumpEnableType>() ?? default(SolidglassBumpEnableType);
        var bumpAmount = appearance.Get(SolidGlass.SolidglassBumpAmount)?.AsDouble() ?? 0.3;
        // The bump height is half the bump amount, so the default of 0.3 gives 0.15.
        var heightTexture = GetHeightTexture(appearance.Get(SolidGlass.SolidglassBumpMap), bumpAmount / 2);

        material.SurfaceType = MaterialAsset.TypeGlass;
        // Alpha is fixed at 0.15 regardless of the asset's settings.
        material.Alpha = 0.15f;

        // A transmittance found in SolidGlassColors takes its color from that table. Otherwise
        // only Custom sets albedo, from its texture or its color. Any other value leaves albedo as
        // the empty appearance had it.
        if (SolidGlassColors.TryGetValue(transmittance, out var color))
        {
            material.AlbedoColor = color;
        }
        else if (transmittance == SolidglassTransmittanceType.Custom)
        {
            if (customColorTexture is not null)
            {
                material.AlbedoMap = ToTextureDeclaration(customColorTexture, false);
            }
            else
            {
                material.AlbedoColor = customColor;
            }
        }

        // The tint runs after albedo is chosen, so it acts on whichever preset, custom color or
        // map ended up in place.
        ApplyTintToAlbedo(material, tintColor);

        // Only Bump mode produces a normal map. Rippled and Wavy only add keywords further down.
        switch (bumpEnable)
        {
            case SolidglassBumpEnableType.Bump:
                SetNormalMap(material, heightTexture);
                break;
        }

        // Glossiness is inverted into roughness. The default glossiness of 0 gives roughness 1,
        // and 0.8 gives 0.2.
        material.Roughness = 1 - glossiness;
        material.Reflectiveness = reflectance;

        // Each preset transmittance adds its own keyword. Custom adds none.
        switch (transmittance)
        {
            case SolidglassTransmittanceType.Clear:
                result.AddKeyword("clear");
                break;
            case SolidglassTransmittanceType.Green:
                result.AddKeyword("green");
                break;
            case SolidglassTransmittanceType.Gray:
                result.AddKeyword("gray");
                break;
            case SolidglassTransmittanceType.Blue:
                result.AddKeyword("blue");
                break;
            case SolidglassTransmittanceType.BlueGreen:
                result.AddKeyword("blue-green");
                break;
            case SolidglassTransmittanceType.Bronze:
                result.AddKeyword("bronze");
                break;
        }

        switch (bumpEnable)
        {
            case SolidglassBumpEnableType.Rippled:
                result.AddKeyword("rippled");
                break;

            case SolidglassBumpEnableType.Wavy:
                result.AddKeyword("wavy");
                break;
        }

        return result;
    }

    private MaterialData ImportFromAssetStone(Asset appearance)
    {
        var result = ImportFromRenderMaterial(appearance, out var tintColor);
        var material = result.Appearance;

        // A missing stone color falls back to white.
        var (color, colorTexture) = GetColorOrTexture(appearance.Get(Stone.StoneColor)) ??
                                    (Vector3.One, null);

        var application = appearance.Get(Stone.StoneApplication)?.AsEnum<StoneApplicationType>() ?? StoneApplicationType.Polished;
        var bump = appearance.Get(Stone.StoneBump)?.AsEnum<StoneBumpType>() ?? default(StoneBumpType);
        var bumpAmount = appearance.Get(Stone.StoneBumpAmount)?.AsDouble() ?? 0.05;
        // The stone bump uses the full amount. The pattern map below uses half its amount, so the
        // default 0.15 becomes 0.075.
        var heightTexture = GetHeightTexture(appearance.Get(Stone.StoneBumpMap), bumpAmount);
        var pattern = appearance.Get(Stone.StonePattern)?.AsEnum<StonePatternType>() ?? default(StonePatternType);
        var patternAmount = appearance.Get(Stone.StonePatternAmount)?.AsDouble() ?? 0.15;
        var patternHeightTexture = GetHeightTexture(appearance.Get(Stone.StonePatternMap), patternAmount / 2);

        material.SurfaceType = MaterialAsset.TypeStone;

        if (colorTexture is not null)
        {
            material.AlbedoMap = ToTextureDeclaration(colorTexture, false);
        }
        else
        {
            material.AlbedoColor = color;
        }

        ApplyTintToAlbedo(material, tintColor);

        // Roughness and reflectivity come from the per-application table. An application missing
        // from the table leaves both as the empty appearance set them.
        if (StoneProperties.TryGetValue(application, out var param))
        {
            material.Roughness = 1 - param.Gloss;
            SetReflectivity(material, param.Reflectiveness, 1);
        }

        // Preset bumps read a texture path from a schema-specific key, resolve it through
        // fileFinder, and pass GetNormalMap 15 for granite and marble or 100 for stone wall.
        // Custom uses the bump map built above.
        switch (bump)
        {
            case StoneBumpType.Granite:
                SetNormalMap(material, GetNormalMap(fileFinder.FixTexturePath(appearance.Get("granite_tex")?.AsString()), 15.0));
                break;

            case StoneBumpType.StoneWall:
                SetNormalMap(material, GetNormalMap(fileFinder.FixTexturePath(appearance.Get("stonewall_tex")?.AsString()), 100.0));
                break;

            case StoneBumpType.Marble:
                SetNormalMap(material, GetNormalMap(fileFinder.FixTexturePath(appearance.Get("marble_tex")?.AsString()), 15.0));
                break;

            case StoneBumpType.Custom:
                SetNormalMap(material, heightTexture);
                break;
        }

        // The aggregate pattern map is only a fallback, so any normal map set by the bump switch
        // takes precedence over it.
        if (material.NormalMap == null && pattern == StonePatternType.Aggregate)
        {
            SetNormalMap(material, patternHeightTexture);
        }

        // Each known application value adds a keyword describing the finish.
        switch (application)
        {
            case StoneApplicationType.Polished:
                result.AddKeyword("polished");
                break;

            case StoneApplicationType.Glossy:
                result.AddKeyword("glossy");
                break;

            case StoneApplicationType.Matte:
                result.AddKeyword("matte");
                break;

            case StoneApplicationType.Unfinished:
                result.AddKeyword("unfinished");
                break;
        }

        // Only the three preset bumps add keywords. Custom and the default bump value add none.
        switch (bump)
        {
            case StoneBumpType.Granite:
                result.AddKeyword("polished-granite");
                break;

            case StoneBumpType.StoneWall:
                result.AddKeyword("stone-wall");
                break;

            case StoneBumpType.Marble:
                result.AddKeyword("glossy-marble");
                break;
        }

        return result;
    }

    /// <summary>
    /// Builds a texture description from a unified bitmap asset, or returns null when the asset
    /// names no bitmap.
    /// </summary>
    private TextureData? GetUnifiedBitmap(Asset asset)
    {
        // A missing name and an empty name both end in null before any other parameter is read.
        var assetName = asset.Get(UnifiedBitmap.UnifiedbitmapBitmap)?.AsString() ?? "";

        if (assetName == "")
            return null;

        // Each parameter is requested with two candidate key names, and a default applies when
        // neither yields a value.
        var brightness = asset.Get(UnifiedBitmap.UnifiedbitmapRGBAmount)?.AsDouble() ?? 1.0;
        var invert = asset.Get(UnifiedBitmap.UnifiedbitmapInvert)?.AsBoolean() ?? false;
        _ = asset.Get("texture_UScale", "unifiedbitmap_UScale")?.AsDouble() ?? 1.0;
        _ = asset.Get("texture_VScale", "unifiedbitmap_VScale")?.AsDouble() ?? 1.0;
        var angle = asset.Get(UnifiedBitmap.TextureWAngle, "unifiedbitmap_WAngle")?.AsDouble() ?? 0.0;
        _ = asset.Get("texture_UOffset", "unifiedbitmap_UOffset")?.AsDouble() ?? 0.0;
        _ = asset.Get("texture_VOffset", "unifiedbitmap_VOffset")?.AsDouble() ?? 0.0;
        // Real-world scale defaults to 1 and offset to 0, so an asset without these values
        // produces an identity scale and no shift.
        var scaleU = asset.Get(UnifiedBitmap.TextureRealWorldScaleX, "unifiedbitmap_RealWorldScaleX")?.AsDistance() ?? 1.0;
        var scaleV = asset.Get(UnifiedBitmap.TextureRealWorldScaleY, "unifiedbitmap_RealWorldScaleY")?.AsDistance() ?? 1.0;
        var offsetU = asset.Get(UnifiedBitmap.TextureRealWorldOffsetX, "unifiedbitmap_RealWorldOffsetX")?.AsDistance() ?? 0.0;
        var offsetV = asset.Get(UnifiedBitmap.TextureRealWorldOffsetY, "unifiedbitmap_RealWorldOffsetY")?.AsDistance() ?? 0.0;
        _ = asset.Get(UnifiedBitmap.TextureURepeat, "unifiedbitmap_URepeat")?.AsBoolean() ?? true;
        _ = asset.Get(UnifiedBitmap.TextureVRepeat, "unifiedbitmap_VRepeat")?.AsBoolean() ?? true;

        // The stored bitmap name is passed through fileFinder before it is used as the texture
        // path.
        var path = fileFinder.FixTexturePath(assetName);

        // Real-world size is stored inverted as a repeat factor, so a size of 2 gives a scale of
        // 0.5. Offsets are copied unchanged. The angle is converted from degrees to radians, so 90
        // gives π/2.
        var result = new TextureData
        {
            Path = path,
            Transformation = new TextureTransformation
            {
                ScaleU = 1 / scaleU,
                ScaleV = 1 / scaleV,
                OffsetU = offsetU,
                OffsetV = offsetV,
                RotationAngle = angle / 180.0 * Math.PI
            },
            Brightness = brightness,
            Invert = invert
        };

        return result;
    }
}
