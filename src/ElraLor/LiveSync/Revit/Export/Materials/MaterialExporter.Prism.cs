/*
 * Converts Revit advanced appearance assets (glazing, layered, metal, opaque) into MaterialData.
 * ImportFromPrismCommon reads the shared surface properties into a fresh MaterialAppearance. The
 * glazing, metal and opaque variants call it first and then overwrite fields on that same
 * appearance. The layered variant instead builds a second appearance and copies over only the
 * cutout alpha map and, when it has no normal of its own, the base normal map and bump. Most
 * property reads fall back to a fixed default when the asset lacks them, and where a channel can
 * be a color, number or texture, the texture wins.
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
        private MaterialData ImportFromPrismCommon(Asset appearance)
        {
            // Normal and cutout textures have no fallback, and the cutout result is passed to the
            // alpha map as is, with no null check here.
            var bumpMap = (NormalTextureData?)GetTexture(appearance.Get(AdvancedOpaque.SurfaceNormal));
            var cutoutMap = GetTexture(appearance.Get(AdvancedOpaque.SurfaceCutout));

            var (color, colorMap) = GetColorOrTexture(appearance.Get(AdvancedOpaque.SurfaceAlbedo))
                                        ?? (Vector3.One, null);

            var ndf = appearance.Get(AdvancedOpaque.SurfaceNdfType)?.AsEnum<SurfaceNdfType>() ?? SurfaceNdfType.Beckmann;

            // Roughness falls back to 0.2 with no map when the asset does not carry the property.
            var (roughness, roughnessMap) = GetDoubleOrTexture(appearance.Get(AdvancedOpaque.SurfaceRoughness))
                                        ?? (0.2, null);

            _ = GetDoubleOrTexture(appearance.Get(AdvancedOpaque.SurfaceAnisotropy));
            _ = GetDoubleOrTexture(appearance.Get(AdvancedOpaque.SurfaceRotation));

            // Variants that call this method modify this same object through material.Appearance,
            // so anything set here persists unless they overwrite it.
            var p = new MaterialAppearance();

            var material = new MaterialData { Appearance = p };

            if (colorMap != null)
            {
                p.AlbedoMap = ToTextureDeclaration(colorMap, false);
            }
            else
            {
                p.AlbedoColor = color;
            }

            p.AlphaMap = ToTextureDeclaration(cutoutMap, true);

            SetNormalMap(p, bumpMap);

            if (roughnessMap != null)
            {
                p.RoughnessMap = ToTextureDeclaration(roughnessMap, true);
            }
            else
            {
                p.Roughness = roughness;
            }

            return material;
        }

        private MaterialData ImportFromPrismGlazing(Asset appearance)
        {
            // Keeps the common normal map and roughness, then overwrites albedo, alpha and
            // reflectivity from the glazing properties.
            var material = ImportFromPrismCommon(appearance);

            var p = material.Appearance!;

            var (transmissionColor, transmissionColorMap) = GetColorOrTexture(appearance.Get(AdvancedGlazing.GlazingTransmissionColor))
                                                   ?? (Vector3.One, null);
            var (transmissionRoughness, transmissionRoughnessMap) = GetDoubleOrTexture(appearance.Get(AdvancedGlazing.GlazingTransmissionRoughness))
                                        ?? (0.2, null);
            (Vector3 f0, TextureData? f0Map) = GetColorOrTexture(appearance.Get(AdvancedGlazing.GlazingF0))
                                                   ?? (new Vector3(0.08f), null);

            p.SurfaceType = MaterialAsset.TypeGlass;

            // Each branch clears the other field, so only the map or only the constant survives
            // from the common albedo set earlier.
            if (transmissionColorMap != null)
            {
                p.AlbedoMap = ToTextureDeclaration(transmissionColorMap, false);
                p.AlbedoColor = null;
            }
            else
            {
                p.AlbedoMap = null;
                p.AlbedoColor = transmissionColor;
            }

            if (transmissionRoughnessMap != null)
            {
                p.AlphaMap = ToTextureDeclaration(transmissionRoughnessMap, true);
                p.Alpha = null;
            }
            else
            {
                p.AlphaMap = null;
                p.Alpha = transmissionRoughness;
            }

            if (f0Map != null)
            {
                p.ReflectivityMap = ToTextureDeclaration(f0Map, true);
            }
            else
            {
                // Without an F0 texture, the F0 color is reduced to a single luminance value
                // before being passed on.
                SetReflectivity(p, f0.GetColorLuminance(), 0.0);
            }

            return material;
        }

        private MaterialData ImportFromPrismLayered(Asset appearance)
        {
            // The common result is only a source here. Its alpha map is always copied, and its
            // normal map and bump are copied only when there is no layered normal. Its albedo and
            // roughness are not carried into the new appearance.
            var common = ImportFromPrismCommon(appearance);

            // The layered F0 is a scalar defaulting to 0.02, while only the texture part of the
            // bottom F0 color is used below.
            var (f0, f0Map) = GetDoubleOrTexture(appearance.Get(AdvancedLayered.LayeredF0))
                              ?? (0.02, null);
            _ = GetDoubleOrTexture(appearance.Get(AdvancedLayered.LayeredFraction));

            var (bottomF0, bottomF0Map) = GetColorOrTexture(appearance.Get(AdvancedLayered.LayeredBottomF0))
                                                    ?? (Vector3.One, null);
            var (bottomColor, bottomColorMap) = GetColorOrTexture(appearance.Get(AdvancedLayered.LayeredDiffuse))
                                                    ?? (Vector3.One, null);
            var bumpMap = (NormalTextureData?)GetTexture(appearance.Get(AdvancedLayered.LayeredNormal));
            var ndf = appearance.Get(AdvancedLayered.LayeredNdfType)?.AsEnum<LayeredNdfType>() ?? LayeredNdfType.Beckmann;
            var (roughness, roughnessMap) = GetDoubleOrTexture(appearance.Get(AdvancedLayered.LayeredRoughness))
                                        ?? (0.2, null);
            var (anisotropy, anisotropyMap) = GetDoubleOrTexture(appearance.Get(AdvancedLayered.LayeredAnisotropy))
                                        ?? (0.0, null);
            var rotation = appearance.Get(AdvancedLayered.LayeredRotation)?.AsDouble() ?? 0.0;
            var p = new MaterialAppearance();

            var material = new MaterialData { Appearance = p };

            p.AlphaMap = common.Appearance!.AlphaMap;

            if (bottomColorMap != null)
            {
                p.AlbedoMap = ToTextureDeclaration(bottomColorMap, false);
            }
            else
            {
                p.AlbedoColor = bottomColor;
            }

            if (roughnessMap != null)
            {
                p.RoughnessMap = ToTextureDeclaration(roughnessMap, true);
            }
            else
            {
                p.Roughness = roughness;
            }

            // Reflectivity priority is the layered F0 map, then the bottom F0 map, then the scalar
            // F0, so with neither map and no property Reflectiveness becomes 0.02.
            if (f0Map != null)
            {
                p.ReflectivityMap = ToTextureDeclaration(f0Map, true);
            }
            else if (bottomF0Map != null)
            {
                p.ReflectivityMap = ToTextureDeclaration(bottomF0Map, true);
            }
            else
            {
                p.Reflectiveness = f0;
            }

            // A layered normal map takes precedence over the base surface normal copied from the
            // common result.
            if (bumpMap != null)
            {
                SetNormalMap(p, bumpMap);
            }
            else
            {
                p.NormalMap = common.Appearance!.NormalMap;
                p.Bump = common.Appearance!.Bump;
            }

            return material;
        }

        private MaterialData ImportFromPrismMetal(Asset appearance)
        {
            // Keeps the common normal map, cutout and roughness, and replaces the albedo with the
            // metal F0 color or texture.
            var material = ImportFromPrismCommon(appearance);

            var p = material.Appearance!;

            var (f0, f0Map) = GetColorOrTexture(appearance.Get(AdvancedMetal.MetalF0))
                              ?? (Vector3.One, null);

            p.SurfaceType = MaterialAsset.TypeMetal;
            // Metalness and reflectiveness are fixed at 1 whatever the asset holds.
            p.Metalness = 1;

            if (f0Map != null)
            {
                p.AlbedoMap = ToTextureDeclaration(f0Map, false);
                p.AlbedoColor = null;
            }
            else
            {
                p.AlbedoMap = null;
                p.AlbedoColor = f0;
            }

            p.Reflectiveness = 1;

            return material;
        }

        private MaterialData ImportFromPrismOpaque(Asset appearance)
        {
            var material = ImportFromPrismCommon(appearance);

            var p = material.Appearance!;

            // The opaque albedo overrides the surface albedo set by the common method; white is
            // used when the property is missing.
            var (albedo, albedoMap) = GetColorOrTexture(appearance.Get(AdvancedOpaque.OpaqueAlbedo))
                                            ?? (Vector3.One, null);
            var (f0, f0Map) = GetDoubleOrTexture(appearance.Get(AdvancedOpaque.OpaqueF0))
                                            ?? (0.02, null);

            var opaqueTranslucency = appearance.Get(AdvancedOpaque.OpaqueTranslucency)?.AsBoolean() ?? false;

            var opaqueMfp = appearance.Get(AdvancedOpaque.OpaqueMfp)?.AsDistance() ?? 0.0;
            _ = GetColorOrTexture(appearance.Get(AdvancedOpaque.OpaqueMfpModifier));

            var opaqueEmission = appearance.Get(AdvancedOpaque.OpaqueEmission)?.AsBoolean() ?? false;

            var opaqueLuminance = appearance.Get(AdvancedOpaque.OpaqueLuminance)?.AsDouble() ?? 0.0;
            var (opaqueLuminanceModifier, opaqueLuminanceModifierMap) = GetColorOrTexture(appearance.Get(AdvancedOpaque.OpaqueLuminanceModifier))
                                            ?? (Vector3.One, null);

            if (albedoMap != null)
            {
                p.AlbedoMap = ToTextureDeclaration(albedoMap, false);
                p.AlbedoColor = null;
            }
            else
            {
                p.AlbedoMap = null;
                p.AlbedoColor = albedo;
            }

            if (opaqueEmission)
            {
                // Emission fields are set only when the emission flag is on. Luminance is divided
                // by 1000, so a luminance of 500 gives Emissiveness 0.5. A modifier texture wins
                // over the modifier color, which defaults to white.
                p.Emissiveness = opaqueLuminance / 1000.0;

                if (opaqueLuminanceModifierMap != null)
                {
                    p.EmissiveMap = ToTextureDeclaration(opaqueLuminanceModifierMap, false);
                }
                else
                {
                    p.EmissiveColor = opaqueLuminanceModifier;
                }
            }

            // The map and the scalar are mutually exclusive: setting one clears the other, and the
            // scalar F0 defaults to 0.02.
            if (f0Map != null)
            {
                p.ReflectivityMap = ToTextureDeclaration(f0Map, true);
                p.Reflectiveness = null;
            }
            else
            {
                p.ReflectivityMap = null;
                p.Reflectiveness = f0;
            }

            return material;
        }
    }
}
