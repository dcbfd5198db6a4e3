/*
 * Converts Revit wall-paint and water appearance assets into MaterialData. Each method starts from
 * the generic render-material import, which also returns a color tint. It then reads the asset's
 * own properties with fixed fallbacks, sets the albedo, and applies that tint only once the albedo
 * is final. Wall paint also looks up reflectivity and roughness by finish and application, and may
 * add a normal map; water sets surface type, transparency and a type-dependent color. Both finish
 * by tagging the material with keywords taken from the chosen enum values.
 */
using System;
using System.Collections.Immutable;
using ElraLor.LiveSync.PluginBase.Abstractions.Errors;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using LiveSyncNET;
using LiveSyncNET.Numerics;
using LiveSyncNET.SceneDom;

namespace ElraLor.LiveSync.Revit.Export.Materials;

public partial class MaterialExporter {
    private MaterialData ImportFromAssetWallPaint(Asset appearance) {
        // ImportFromRenderMaterial fills the shared base appearance and hands back colorTint,
        // which is applied only after the albedo below is set.
        var materialData = ImportFromRenderMaterial(appearance, out var colorTint);
        var materialAppearance = materialData.Appearance;

        // A texture in the second tuple item takes precedence over the color. Absent properties
        // fall back to a fixed color with no texture, to Flat finish, and to Roller application.
        var wallpaintColor = GetColorOrTexture(appearance.Get(WallPaint.WallpaintColor))
                             ?? (new System.Numerics.Vector3(0.95f, 0.95f, 0.899f), null);
        var wallpaintFinish = appearance.Get(WallPaint.WallpaintFinish)?.AsEnum<WallpaintFinishType>()
                              ?? WallpaintFinishType.Flat;
        var wallpaintApplication = appearance.Get(WallPaint.WallpaintApplication)?.AsEnum<WallpaintApplicationType>()
                                   ?? WallpaintApplicationType.Roller;

        if (wallpaintColor.Item2 != null)
            materialAppearance.AlbedoMap = ToTextureDeclaration(wallpaintColor.Item2, false);
        else
            materialAppearance.AlbedoColor = wallpaintColor.Item1;

        ApplyTintToAlbedo(materialAppearance, colorTint);

        // Finish and application pairs missing from WallPaintProperties keep the roughness and
        // reflectivity from the base import. The third value is inverted into roughness, so 0.7
        // becomes 0.3.
        if (WallPaintProperties.TryGetValue((wallpaintFinish, wallpaintApplication), out var parameters)) {
            materialAppearance.Roughness = 1.0 - parameters.Item3;
            SetReflectivity(materialAppearance, parameters.Item1, parameters.Item2);
        }

        // Normal map
        switch (wallpaintApplication) {
            // Only Brush gets a normal map: a stretched texture rotated a quarter turn, used as a
            // height map with a very small amount.
            case WallpaintApplicationType.Brush:
                SetNormalMap(materialAppearance, new NormalTextureData {
                    Path = fileFinder.FixTexturePath(
                        @"1/Mats/Metals.Ornamental Metals.Aluminum.Brushed.Random.jpg"),
                    Transformation = new TextureTransformation { ScaleU = 0.24, ScaleV = 0.04, RotationAngle = Math.PI / 2 },
                    IsHeightMap = true,
                    Amount = 0.002f
                });
                break;
            case WallpaintApplicationType.Roller:
                break;
            case WallpaintApplicationType.Spray:
                break;
        }

        // Finish and application values not listed in these switches add no keyword.
        switch (wallpaintFinish) {
            case WallpaintFinishType.Flat:
                materialData.AddKeyword("matte");
                break;
            case WallpaintFinishType.Eggshell:
                materialData.AddKeyword("eggshell");
                break;
            case WallpaintFinishType.Platinum:
                materialData.AddKeyword("platinum");
                break;
            case WallpaintFinishType.Pearl:
                materialData.AddKeyword("pearl");
                break;
            case WallpaintFinishType.Semigloss:
                materialData.AddKeyword("semi-gloss");
                break;
            case WallpaintFinishType.Gloss:
                materialData.AddKeyword("gloss");
                break;
        }

        switch (wallpaintApplication) {
            case WallpaintApplicationType.Roller:
                materialData.AddKeyword("roller");
                break;
            case WallpaintApplicationType.Brush:
                materialData.AddKeyword("brush");
                break;
            case WallpaintApplicationType.Spray:
                materialData.AddKeyword("spray");
                break;
        }

        return materialData;
    }

    private MaterialData ImportFromAssetWater(Asset appearance) {
        var materialData = ImportFromRenderMaterial(appearance, out var colorTint);
        var materialAppearance = materialData.Appearance;

        var waterType = appearance.Get(Water.WaterType)?.AsEnum<WaterType>() ?? WaterType.SwimmingPool;
        var waterColorByObject = appearance.Get(Water.WaterColorByObject)?.AsBoolean();
        var waterTintEnable = appearance.Get(Water.WaterTintEnable)?.AsEnum<WaterTintEnableType>()
                              ?? WaterTintEnableType.Tropical;

        var tintColor = GetColorOrTexture(appearance.Get(Water.WaterTintColor))
                        ?? (new System.Numerics.Vector3(0.865f, 0.91f, 0.866f), null);

        var bumpAmount = appearance.Get(Water.WaterBumpAmount)?.AsDouble();

        // Alpha 0.5 is the default for every water type except SwimmingPool, which lowers it to
        // 0.2 and sets a fixed dark albedo.
        materialAppearance.SurfaceType = MaterialAsset.TypeWater;
        materialAppearance.Alpha = 0.5f;

        if (waterType == WaterType.SwimmingPool) {
            materialAppearance.Alpha = 0.2f;
            materialAppearance.AlbedoColor = new System.Numerics.Vector3(0.0f, 0.016f, 0.043f);
        } else if (waterType == WaterType.GenericReflectingPool) {
            materialAppearance.AlbedoColor = WaterColors[WaterTintEnableType.GenericReflectingPool];
        } else {
            // Other water types take the preset color for the tint setting. Custom is reached only
            // when WaterColors has no entry for it; a tint texture then wins over the tint color.
            // Any other unmatched tint setting leaves the albedo from the base import.
            if (WaterColors.TryGetValue(waterTintEnable, out var colorStandard))
                materialAppearance.AlbedoColor = colorStandard;
            else if (waterTintEnable == WaterTintEnableType.Custom) {
                if (tintColor.Item2 != null)
                    materialAppearance.AlbedoMap = ToTextureDeclaration(tintColor.Item2, false);
                else
                    materialAppearance.AlbedoColor = tintColor.Item1;
            }
        }

        // Runs after every branch above, so the base tint acts on whichever albedo was chosen.
        ApplyTintToAlbedo(materialAppearance, colorTint);

        // Keywords here depend on the water type alone; a type outside these cases adds none.
        switch (waterType) {
            case WaterType.SwimmingPool:
                materialData.AddKeyword("swimming-pool");
                break;
            case WaterType.GenericReflectingPool:
                materialData.AddKeyword("generic-pool");
                break;
            case WaterType.GenericStreamRiver:
                materialData.AddKeyword("stream-river");
                break;
            case WaterType.GenericPondLake:
                materialData.AddKeyword("pond-lake");
                break;
            case WaterType.GenericSeaOcean:
                materialData.AddKeyword("sea-ocean");
                break;
        }

        return materialData;
    }
}
