/*
 * Converts Revit appearance assets of the metal, metallic-paint and mirror schemas into
 * MaterialData for export. Each method first calls ImportFromRenderMaterial for base data and a
 * tint color, then reads schema properties with fallback defaults when a property is absent. It
 * sets surface type and physically based values on the Appearance and applies the tint only after
 * albedo is chosen. Finally it adds search keywords. Per-type values come from the MetalColors,
 * MetalProperties and MetallicPaintProperties lookups, and texture paths come from fileFinder.
 */
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.Revit.Export.Materials.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using LiveSyncNET;
using System.IO;
using System.Numerics;

namespace ElraLor.LiveSync.Revit.Export.Materials
{
    public partial class MaterialExporter
    {
        /// <summary>
        /// Maps a metal appearance asset, combining lookup-table colors and smoothness with
        /// asset-driven patina, pattern, brushing and perforation settings.
        /// </summary>
        MaterialData ImportFromAssetMetal(Asset appearance)
        {
            var matData = ImportFromRenderMaterial(appearance, out var tintColor);
            var matApp = matData.Appearance;

            var metalType = appearance.Get(Metal.MetalType)?.AsEnum<MetalType>() ?? MetalType.Aluminum;
            // When the color property is absent, a mid grey of 0.6 with no map is used.
            var (color, colorMap) = GetColorOrTexture(appearance.Get(Metal.MetalColor)) ?? (new Vector3(0.6f), null);
            var metalPatina = appearance.Get(Metal.MetalPatina)?.AsDouble() ?? 0;
            MetalFinishType? finish = appearance.Get(Metal.MetalFinish)?.AsEnum<MetalFinishType>() ?? MetalFinishType.Polished;
            var pattern = appearance.Get(Metal.MetalPattern)?.AsEnum<MetalPatternType>() ?? MetalPatternType.Smooth;
            double patternHeight = appearance.Get(Metal.MetalPatternHeight)?.AsDouble() ?? 0.3; // internal scale
            double patternScale = appearance.Get(Metal.MetalPatternScale)?.AsDouble() ?? 1; // internal scale
            var normalTextureData = GetHeightTexture(appearance.Get(Metal.MetalPatternShader), patternHeight / 2.0); // range (-h/2, h/2)

            var perforationPattern = appearance.Get(Metal.MetalPerforations)?.AsEnum<MetalPerforationsType>() ?? MetalPerforationsType.No;
            var perforationSize = appearance.Get(Metal.MetalPerforationsSize)?.AsDouble(); // Revit 2023
            var perforationCenter = appearance.Get(Metal.MetalPerforationsCenter)?.AsDouble(); // Revit 2023
            var perforationSpacing = appearance.Get("metal_perforations_space")?.AsDouble(); // mm, Revit 2024
            var holeTexture = GetTexture(appearance.Get(Metal.MetalPerforationsShader));

            matApp.SurfaceType = MaterialAsset.TypeMetal;
            matApp.Alpha = 1.0;
            matApp.Metalness = 1.0;

            // Clearing finish changes the MetalProperties key to (type, null). It also means no
            // finish keyword is added for these types.
            if (metalType == MetalType.AnodizedAluminum || metalType == MetalType.Zinc)
                finish = null; // N/A in Revit

            if (MetalColors.TryGetValue(metalType, out var col))
            {
                if (col.branchColor != null)
                {
                    // Linear blend by patina, e.g. patina 0.25 gives 0.75 of the base color plus
                    // 0.25 of the branch color.
                    matApp.AlbedoColor = col.color * (float)(1 - metalPatina) + col.branchColor.Value * (float)metalPatina;
                }
                else
                {
                    matApp.AlbedoColor = col.color;
                }
            }
            else if (metalType == MetalType.AnodizedAluminum)
            {
                if (colorMap != null)
                {
                    matApp.AlbedoMap = ToTextureDeclaration(colorMap, false);
                }
                else
                {
                    matApp.AlbedoColor = color;
                }
            }

            // Runs after albedo is set so the render tint acts on the final color or map.
            ApplyTintToAlbedo(matApp, tintColor);

            // Roughness is the complement of table smoothness, e.g. smoothness 0.9 gives roughness
            // 0.1. A missing (type, finish) pair leaves roughness and reflectivity as
            // ImportFromRenderMaterial left them.
            if (MetalProperties.TryGetValue((metalType, finish), out var prop))
            {
                matApp.Roughness = 1.0 - prop.smoothness;
                SetReflectivity(matApp, prop.reflectivity, 1.0);
            }

            switch (pattern)
            {
                case MetalPatternType.Diamond:
                    // The repeat size is the height texture's x size scaled by patternScale, e.g.
                    // size 0.5 with scale 2 gives 1.0. The map itself comes from the asset's
                    // bump_diamond_map path rather than the pattern shader.
                    SetNormalMap(matApp, fileFinder.FixTexturePath(appearance.Get("bump_diamond_map")?.AsString()).RepeatDiamond(normalTextureData.size.x * patternScale, 20, normalTextureData.size.x));
                    break;
                case MetalPatternType.Square:
                    SetNormalMap(matApp, fileFinder.FixTexturePath(appearance.Get("bump_checker_map")?.AsString()).RepeatSquare(normalTextureData.size.x * patternScale, 20, normalTextureData.size.x));
                    break;
                // Circle is the only pattern that uses the height texture built from the pattern
                // shader directly.
                case MetalPatternType.Circle:
                    SetNormalMap(matApp, normalTextureData);
                    break;
                // Patterns not listed get no normal map.
                default: // Smooth, Verical
                    break;
            }

            // A brushed finish adds a reflectivity map from the asset's brush_def_map path with an
            // identity transform.
            if (finish == MetalFinishType.Brushed)
                matApp.ReflectivityMap = ToTextureDeclaration(new TextureData()
                {
                    Path = fileFinder.FixTexturePath(appearance.Get("brush_def_map")?.AsString()),
                    Transformation = TextureTransformation.Identity
                }, true);

            // Overrides the table roughness set above, so copper and bronze roughen with patina,
            // e.g. patina 0.4 gives roughness 0.4. It must stay after the MetalProperties step to
            // take effect.
            if (metalType == MetalType.Copper || metalType == MetalType.Bronze)
                matApp.Roughness = metalPatina;

            switch (perforationPattern)
            {
                // Only shader-based perforations produce an alpha map from the hole texture; other
                // perforation types leave the surface uncut.
                case MetalPerforationsType.Shader:
                    matApp.AlphaMap = ToTextureDeclaration(holeTexture, true);
                    break;
            }

            switch (metalType)
            {
                case MetalType.Aluminum:
                    matData.AddKeyword("aluminum");
                    break;
                case MetalType.AnodizedAluminum:
                    matData.AddKeyword("anodized-aluminum");
                    break;
                case MetalType.Chrome:
                    matData.AddKeyword("chrome");
                    break;
                case MetalType.Copper:
                    matData.AddKeyword("copper");
                    break;
                case MetalType.Brass:
                    matData.AddKeyword("brass");
                    break;
                case MetalType.Bronze:
                    matData.AddKeyword("bronze");
                    break;
                case MetalType.StainlessSteel:
                    matData.AddKeyword("stainless-steel");
                    break;
                case MetalType.Zinc:
                    matData.AddKeyword("zinc");
                    break;
            }

            // A null finish, either cleared above or never set, adds no finish keyword.
            if (finish is not null)
                switch (finish.Value)
                {
                    case MetalFinishType.Polished:
                        matData.AddKeyword("polished");
                        break;
                    case MetalFinishType.SemiPolished:
                        matData.AddKeyword("semi-polished");
                        break;
                    case MetalFinishType.Satin:
                        matData.AddKeyword("satin");
                        break;
                    case MetalFinishType.Brushed:
                        matData.AddKeyword("brushed");
                        break;

                }

            return matData;
        }

        /// <summary>
        /// Maps a metallic-paint asset, using base color or map for albedo and topcoat settings for
        /// reflectivity and roughness.
        /// </summary>
        MaterialData ImportFromAssetMetallicPaint(Asset appearance)
        {
            var matData = ImportFromRenderMaterial(appearance, out var tintColor);
            var matApp = matData.Appearance;

            var baseByObject = appearance.Get(MetallicPaint.MetallicpaintBaseColorByObject)?.AsBoolean();  // Revit 2024
            var (baseColor, baseMap) = GetColorOrTexture(appearance.Get(MetallicPaint.MetallicpaintBaseColor)) ?? (new Vector3(0.8f), null);
            var baseHighlight = appearance.Get(MetallicPaint.MetallicpaintBaseHighlightspread)?.AsDouble();
            // The flecks enum is read as its integer value. It defaults to 1 when absent, so an
            // asset without the property still gets the flecked keyword.
            int flecks = (int?)appearance.Get(MetallicPaint.MetallicpaintFlecks)?.AsEnum<MetallicpaintFlecksType>() ?? 1;
            var flecksByObject = appearance.Get(MetallicPaint.MetallicpaintFlecksColorByObject)?.AsBoolean();  // Revit 2024
            var (flecksColor, flecksColorMap) = GetColorOrTexture(appearance.Get(MetallicPaint.MetallicpaintFlecksColor)) ?? (new Vector3(0.471f), null);
            var flecksSize = appearance.Get(MetallicPaint.MetallicpaintFlecksSize)?.AsDouble();

            var pearlType = appearance.Get(MetallicPaint.MetallicpaintPearl)?.AsEnum<MetallicpaintPearlType>() ?? MetallicpaintPearlType.Chromatic;
            var pearlAmount = appearance.Get(MetallicPaint.MetallicpaintPearlAmount)?.AsDouble();
            var pearlColorByObject = appearance.Get(MetallicPaint.MetallicpaintPearlColorByObject)?.AsBoolean(); // Revit 2024
            // The fallback pearl color is used only when the property is missing.
            var (pearlColor, pearlColorMap) = GetColorOrTexture(appearance.Get(MetallicPaint.MetallicpaintPearlColor)) ?? (new Vector3(0.800f, 0.118f, 0.000f), null);
            var pearlIor = appearance.Get(MetallicPaint.MetallicpaintPearlIor)?.AsDouble();

            var topcoat = appearance.Get(MetallicPaint.MetallicpaintTopcoat)?.AsEnum<MetallicpaintTopcoatType>() ?? MetallicpaintTopcoatType.Polyester;
            double gloss = appearance.Get(MetallicPaint.MetallicpaintTopcoatGlossy)?.AsDouble() ?? 0.8;
            double falloff = appearance.Get(MetallicPaint.MetallicpaintTopcoatFalloff)?.AsDouble() ?? 0.2;
            // No default here: a missing finish stays null, so no orange-peel keyword is added.
            var finish = appearance.Get(MetallicPaint.MetallicpaintFinish)?.AsEnum<MetallicpaintFinishType>();
            var peelamount = appearance.Get(MetallicPaint.MetallicpaintFinishPeelamount)?.AsDouble();  // Revit 2024

            matApp.SurfaceType = MaterialAsset.TypeMetal;

            if (baseMap != null)
            {
                matApp.AlbedoMap = ToTextureDeclaration(baseMap, false);
            }
            else
            {
                matApp.AlbedoColor = baseColor;
            }

            ApplyTintToAlbedo(matApp, tintColor);

            // Assigned to Metalness after the topcoat branch, so the final metalness is 0.5
            // whatever the table supplies to SetReflectivity.
            double metalness = 0.5;

            if (MetallicPaintProperties.TryGetValue(topcoat, out var props))
            {
                SetReflectivity(matApp, props.reflectivity, props.metalness);
                matApp.Roughness = 1.0 - props.smoothness;
            }
            else if (topcoat == MetallicpaintTopcoatType.Clearcoat)
            {
                matApp.Reflectiveness = 1 - falloff;
                matApp.Roughness = gloss / 2.0;
            }

            matApp.Metalness = metalness;

            if (flecks == 1)
            {
                matData.AddKeyword("flecked");
            }

            // Chromatic, also the default when the property is absent, adds both chromatic and
            // pearl; interference adds only pearl.
            switch (pearlType)
            {
                case MetallicpaintPearlType.Chromatic:
                    matData.AddKeyword("chromatic");
                    matData.AddKeyword("pearl");
                    break;
                case MetallicpaintPearlType.Interference:
                    matData.AddKeyword("pearl");
                    break;
            }

            // Topcoats not listed add no keyword.
            switch (topcoat)
            {
                case MetallicpaintTopcoatType.Polyester:
                    matData.AddKeyword("car-paint");
                    break;
                case MetallicpaintTopcoatType.Chrome:
                    matData.AddKeyword("chrome");
                    break;
                case MetallicpaintTopcoatType.Basecoat:
                    matData.AddKeyword("matte");
                    break;
            }

            if (finish == MetallicpaintFinishType.OrangePeel)
                matData.AddKeyword("orange-peel");

            return matData;
        }

        /// <summary>
        /// Maps a mirror asset to a fully metallic, perfectly smooth and fully reflective surface,
        /// colored by the mirror tint and then by the render tint.
        /// </summary>
        MaterialData ImportFromAssetMirror(Asset appearance)
        {
            var matData = ImportFromRenderMaterial(appearance, out var tintColor);
            var matApp = matData.Appearance;

            var mirrorColorByObject = appearance.Get(Mirror.MirrorColorByObject)?.AsBoolean(); // Revit 2024
            // Defaults to white with no map, so an absent tint leaves the albedo uncolored before
            // the render tint is applied.
            var (mirrorTintColor, tintColorMap) = GetColorOrTexture(appearance.Get(Mirror.MirrorTintcolor)) ?? (Vector3.One, null);

            matApp.SurfaceType = MaterialAsset.TypeMetal;
            matApp.Alpha = 1.0;
            matApp.Roughness = 0.0;
            matApp.Reflectiveness = 1.0;
            matApp.Metalness = 1.0;

            if (tintColorMap != null)
            {
                matApp.AlbedoMap = ToTextureDeclaration(tintColorMap, false);
            }
            else
            {
                matApp.AlbedoColor = mirrorTintColor;
            }

            // Applied after the mirror tint is set, so both tints combine on the final albedo.
            ApplyTintToAlbedo(matApp, tintColor);

            matData.AddKeyword("mirror");

            return matData;
        }
    }
}
