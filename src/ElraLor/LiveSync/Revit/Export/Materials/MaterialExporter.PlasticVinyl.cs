/*
 * Converts a Revit plastic/vinyl appearance asset into MaterialData. It starts from the generic
 * render-material conversion and reads each plastic property with a fixed fallback. It then sets
 * the albedo, applies the returned tint, and overrides roughness, reflectivity and alpha from a
 * preset table keyed by type and finish. Last, it picks a normal map from the pattern or bump
 * textures and adds descriptive keywords.
 */
using ElraLor.LiveSync.PluginBase.Export;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using Autodesk.Revit.DB.Visual;
using LiveSyncNET;
using System.Numerics;

namespace ElraLor.LiveSync.Revit.Export.Materials
{
    public partial class MaterialExporter
    {
        private MaterialData ImportFromAssetPlasticVinyl(Asset appearance)
        {
            // Starts from the generic render-material result, which also yields the tint applied
            // below; the plastic properties then overwrite some of its appearance fields.
            var material = ImportFromRenderMaterial(
                                appearance,
                                out var tintColor);

            var materialAppearance = material.Appearance!;

            var type = appearance.Get(PlasticVinyl.PlasticvinylType)?.AsEnum<PlasticvinylType>()
                    ?? PlasticvinylType.Plasticsolid;

            var colorByObject = appearance.Get(PlasticVinyl.PlasticvinylColorByObject)?.AsBoolean()
                                ?? false;

            var (color, colorMap) = GetColorOrTexture(appearance.Get(PlasticVinyl.PlasticvinylColor))
                                        ?? (Vector3.One, null);

            var application = appearance.Get(PlasticVinyl.PlasticvinylApplication)?.AsEnum<PlasticvinylApplicationType>()
                                ?? PlasticvinylApplicationType.Polished;

            var bumpType = appearance.Get(PlasticVinyl.PlasticvinylBump)?.AsEnum<PlasticvinylBumpType>()
                                ?? PlasticvinylBumpType.None;

            var bumpAmount = appearance.Get(PlasticVinyl.PlasticvinylBumpAmount)?.AsDouble()
                        ?? 0.05;

            var bumpMap = GetHeightTexture(appearance.Get(PlasticVinyl.PlasticvinylBumpMap), bumpAmount);

            var pattern = appearance.Get(PlasticVinyl.PlasticvinylPattern)?.AsEnum<PlasticvinylPatternType>()
                            ?? PlasticvinylPatternType.None;

            var patternAmount = appearance.Get(PlasticVinyl.PlasticvinylPatternAmount)?.AsDouble()
                            ?? 0.25;

            // The pattern texture gets half the pattern amount, so the default 0.25 becomes 0.125
            // before it is compared with the bump amount further down.
            var patternMap = GetHeightTexture(appearance.Get(PlasticVinyl.PlasticvinylPatternMap), patternAmount * (1.0 / 2.0));

            materialAppearance.SurfaceType = MaterialAsset.TypePlastic;

            if (colorMap != null)
            {
                materialAppearance.AlbedoMap = ToTextureDeclaration(colorMap, false);
            }
            else
            {
                materialAppearance.AlbedoColor = color;
            }

            // Runs after the albedo color or map is assigned, so it acts on the final albedo
            // choice.
            ApplyTintToAlbedo(materialAppearance, tintColor);

            // ----- presets -----
            if (PlasticVinylProperties.TryGetValue((type, application),
                    out (double reflectance, double gloss, double opacity) vals))
            {
                // Reached only when the (type, application) pair exists in the preset table;
                // otherwise these fields keep what the render-material conversion set. Gloss and
                // opacity are inverted, so gloss 0.8 gives roughness 0.2 and opacity 1.0 gives
                // alpha 0.0.
                materialAppearance.Roughness = 1.0 - vals.gloss;
                SetReflectivity(materialAppearance, vals.reflectance, 1.0);
                materialAppearance.Alpha = 1.0 - vals.opacity;
            }

            if (pattern == PlasticvinylPatternType.Custom)
            {
                // A custom pattern sets the normal map first. A custom bump replaces it only when
                // its amount is strictly greater, with a missing map counting as 0: bump 0.05
                // against the halved default pattern of 0.125 keeps the pattern.
                SetNormalMap(materialAppearance, patternMap);

                var patternAmnt = patternMap?.Amount ?? 0.0;

                if (bumpType == PlasticvinylBumpType.Custom)
                {
                    if ((bumpMap?.Amount ?? 0.0) > patternAmnt)
                    {
                        SetNormalMap(materialAppearance, bumpMap);
                    }
                }
            }
            else if (bumpType == PlasticvinylBumpType.Custom)
            {
                // Bump is assigned only in this bump-only branch, from the map's amount, or null
                // when no bump map was found.
                SetNormalMap(materialAppearance, bumpMap);
                materialAppearance.Bump = bumpMap?.Amount;
            }

            // ----- keywords -----
            switch (type)
            {
                // Each type and application adds at most one keyword; values not listed in either
                // switch add none.
                case PlasticvinylType.Plasticsolid: material.AddKeyword("solid"); break;
                case PlasticvinylType.Plastictransparent: material.AddKeyword("transparent"); break;
                case PlasticvinylType.Vinyl: material.AddKeyword("vinyl"); break;
            }
            switch (application)
            {
                case PlasticvinylApplicationType.Polished: material.AddKeyword("polished"); break;
                case PlasticvinylApplicationType.Glossy: material.AddKeyword("glossy"); break;
                case PlasticvinylApplicationType.Matte: material.AddKeyword("matte"); break;
            }

            return material;
        }
    }
}
