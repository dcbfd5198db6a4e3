/*
 * Converts Revit appearance assets of the generic, glazing, hardwood and masonry/CMU schemas into
 * LiveSync MaterialData. Each method reads its schema's properties through Asset.Get, and falls
 * back to a fixed default whenever a property is absent. It then takes the MaterialData built by
 * ImportFromRenderMaterial and overwrites fields of its Appearance: albedo, alpha, normal,
 * reflectivity, emission and roughness. Texture declarations are wrapped with image processors for
 * inversion or fading. The tint that ImportFromRenderMaterial reports is applied only after the
 * albedo has been chosen, and the hardwood and masonry paths also tag the result with keywords.
 */
using System.Numerics;
using ElraLor.LiveSync.PluginBase.Export;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.PluginBase.Export.Materials.ImageProcessor;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using LiveSyncNET;

namespace ElraLor.LiveSync.Revit.Export.Materials;

#pragma warning disable CC0022
public partial class MaterialExporter
{
    /// <summary>
    /// Maps the Generic schema. All properties are read first, and each missing one gets a default.
    /// The render-material result is then adjusted channel by channel.
    /// </summary>
    private MaterialData ImportFromAssetGeneric(Asset appearance)
    {
        // https://help.autodesk.com/view/RVT/2023/ENU/?guid=Autodesk_Revit_API_Revit_API_Developers_Guide_Revit_User_Interface_Element_Appearance_Material_Types_Generic_Asset_html

        var colorByObjectProperty = appearance.Get(Generic.ColorByObject);
        var colorByObject = (colorByObjectProperty != null) && colorByObjectProperty.AsBoolean();

        // ------------------------------------------------------------------------
        // Diffuse

        var (diffuseColor, diffuseTexture) = GetColorAndTexture(appearance.Get(Generic.GenericDiffuse)) ??
                                            (new Vector3(0.315f), null);
        // ------------------------------------------------------------------------
        // Image fade
        var imageFadeProperty = appearance.Get(Generic.GenericDiffuseImageFade);
        // A missing fade counts as 1.0, which uses the diffuse texture unfaded.
        var imageFade = (imageFadeProperty == null) ? 1.0 : imageFadeProperty.AsDouble();

        // ------------------------------------------------------------------------
        // Reflectance at 0 deg.
        var reflectivityAt0Degree = GetDoubleOrTexture(appearance.Get(Generic.GenericReflectivityAt0deg)) ??
                                    (0.0, null);

        // ------------------------------------------------------------------------
        // Reflectance at 90 deg.
        var reflectivityAt90Degree = GetDoubleOrTexture(appearance.Get(Generic.GenericReflectivityAt90deg)) ??
                                    (0.0, null);

        // ------------------------------------------------------------------------
        // Glossiness
        var glossiness = GetDoubleOrTexture(appearance.Get(Generic.GenericGlossiness)) ??
                        (0.5, null);

        // ------------------------------------------------------------------------
        // Metal
        var isMetalProperty = appearance.Get(Generic.GenericIsMetal);
        var isMetal = (isMetalProperty == null) ? false : isMetalProperty.AsBoolean();

        // ------------------------------------------------------------------------
        // Transparency
        var transparency = GetDoubleAndTexture(appearance.Get(Generic.GenericTransparency)) ??
                        (0.0, null);

        // ------------------------------------------------------------------------
        // Image fade (transparency)
        var transparencyImageFadeProperty = appearance.Get(Generic.GenericTransparencyImageFade);
        var transparencyImageFade = (transparencyImageFadeProperty == null) ? 1.0 : transparencyImageFadeProperty.AsDouble();

        // ------------------------------------------------------------------------
        // Refraction
        var refractionIndexProperty = appearance.Get(Generic.GenericRefractionIndex);
        var refractionIndex = (refractionIndexProperty == null) ? 1.0 : refractionIndexProperty.AsDouble();

        // ------------------------------------------------------------------------
        // Translucency
        var refractionTranslucency = appearance.Get(Generic.GenericRefractionTranslucencyWeight);
        var translucency = (refractionTranslucency == null) ? 1.0 : refractionTranslucency.AsDouble();

        // ------------------------------------------------------------------------
        // Cutout
        var cutout = GetTexture(appearance.Get(Generic.GenericCutoutOpacity));

        // ------------------------------------------------------------------------
        // Luminance
        var luminanceProperty = appearance.Get(Generic.GenericSelfIllumLuminance);
        var luminance = (luminanceProperty == null) ? 0.0 : luminanceProperty.AsDouble();

        // ------------------------------------------------------------------------
        // Color Temperature
        var colorTemperatureProperty = appearance.Get(Generic.GenericSelfIllumColorTemperature);
        var colorTemperature = (colorTemperatureProperty == null) ? 6500.0 : colorTemperatureProperty.AsDouble();

        // ------------------------------------------------------------------------
        // Filter Map
        var (filterColor, filterTexture) = GetColorOrTexture(appearance.Get(Generic.GenericSelfIllumFilterMap)) ??
                                        (Vector3.One, null);

        // ------------------------------------------------------------------------
        // Bump amount
        var bumpAmountProperty = appearance.Get(Generic.GenericBumpAmount);
        // The default bump amount is 0.3. It is divided by 10 before reaching GetHeightTexture, so
        // by default the height map gets 0.03.
        var bumpAmount = (bumpAmountProperty == null) ? 0.3 : bumpAmountProperty.AsDouble();

        // ------------------------------------------------------------------------
        // Bump map
        var bumpTexture = GetHeightTexture(appearance.Get(Generic.GenericBumpMap), bumpAmount / 10.0);

        // ------------------------------------------------------------------------

        var materialData = ImportFromRenderMaterial(appearance, out var renderTextureTint);
        // Every assignment below overwrites a field of this appearance object, so values set by
        // ImportFromRenderMaterial survive only where a branch leaves them alone.
        var materialAppearance = materialData.Appearance;

        // A fade of 0 drops the texture entirely and uses the flat diffuse color, just as when no
        // texture exists.
        if (diffuseTexture != null && imageFade > 0)
        {
            materialAppearance.AlbedoMap = ToTextureDeclaration(diffuseTexture, false);

            // For a fade between 0 and 1, such as 0.4, the map is wrapped with a fade processor
            // that carries the diffuse color and the fade value. A fade of exactly 1 keeps the
            // plain map.
            if (imageFade < 1)
            {
                materialAppearance.AlbedoMap = AddImageProcessor(materialAppearance.AlbedoMap, new ImageFadeImageProcessor()
                {
                    Color = diffuseColor,
                    ImageFade = imageFade
                });
            }
        }
        else
        {
            materialAppearance.AlbedoColor = diffuseColor;
        }

        // Runs after the albedo map or color has been chosen, so the tint acts on the final
        // albedo.
        ApplyTintToAlbedo(materialAppearance, renderTextureTint);

        // A transparency texture takes precedence over the cutout texture. Cutout is only
        // consulted in the else branch.
        if (transparency.TextureData != null)
        {
            materialAppearance.AlphaMap = ToTextureDeclaration(transparency.TextureData, true);
            // Transparency is the inverse of alpha, so the texture is inverted before it is used
            // as an alpha map.
            materialAppearance.AlphaMap = AddImageProcessor(materialAppearance.AlphaMap, new DefaultImageProcessor()
            {
                Invert = true
            });
            // The fade color is the scalar alpha. With transparency 0.25, each channel is 0.75.
            if (transparencyImageFade < 1)
            {
                materialAppearance.AlphaMap = AddImageProcessor(materialAppearance.AlphaMap, new ImageFadeImageProcessor()
                {
                    Color = new Vector3((float)(1.0 - transparency.DoubleValue)),
                    ImageFade = transparencyImageFade,
                });
            }
        }
        else
        {
            // With a cutout map, the scalar Alpha below is still set, so both a map and a value
            // can be present.
            if (cutout != null)
            {
                materialAppearance.AlphaMap = ToTextureDeclaration(cutout, true);
            }
            // Alpha is 1 minus transparency. The default transparency of 0.0 gives a fully opaque
            // 1.0.
            materialAppearance.Alpha = 1.0 - transparency.DoubleValue;
        }

        SetNormalMap(materialAppearance, bumpTexture);

        // A texture at 0 degrees wins over one at 90 degrees. Only when neither is textured are
        // both scalar values passed to SetReflectivity.
        if (reflectivityAt0Degree.TextureData != null)
        {
            materialAppearance.ReflectivityMap = ToTextureDeclaration(reflectivityAt0Degree.TextureData, true);
        }
        else if (reflectivityAt90Degree.TextureData != null)
        {
            materialAppearance.ReflectivityMap = ToTextureDeclaration(reflectivityAt90Degree.TextureData, true);
        }
        else
        {
            SetReflectivity(materialAppearance, reflectivityAt0Degree.DoubleValue, reflectivityAt90Degree.DoubleValue);
        }

        // Emission is set up only for positive luminance. Otherwise the emissive fields stay as
        // ImportFromRenderMaterial left them.
        if (luminance > 0)
        {
            // Luminance is scaled down by 1000. For example, 2000 gives an emissiveness of 2.
            materialAppearance.Emissiveness = luminance / 1000;
            // A filter texture replaces the color. The color-temperature conversion is only used
            // for the flat filter color.
            if (filterTexture != null)
            {
                materialAppearance.EmissiveMap = ToTextureDeclaration(filterTexture, false);
            }
            else
            {
                var ct = ColorTools.ConvertColorTemperatureToRgb(colorTemperature);
                // The filter color defaults to Vector3.One, so by default the emissive color is
                // just the color-temperature value.
                materialAppearance.EmissiveColor = filterColor * ct;
            }
        }

        // Only a true metal flag sets Metalness. A false flag leaves whatever value the render
        // material supplied.
        if (isMetal)
        {
            materialAppearance.Metalness = 1;
        }

        if (glossiness.TextureData != null)
        {
            materialAppearance.RoughnessMap = ToTextureDeclaration(glossiness.TextureData, true);
            // Roughness is the inverse of glossiness, so the glossiness texture is inverted,
            // matching the scalar rule below.
            materialAppearance.RoughnessMap = AddImageProcessor(materialAppearance.RoughnessMap, new DefaultImageProcessor()
            {
                Invert = true
            });
        }
        else
        {
            // The default glossiness of 0.5 gives a roughness of 0.5, and a glossiness of 0.8
            // gives 0.2.
            materialAppearance.Roughness = 1.0 - glossiness.DoubleValue;
        }

        return materialData;
    }

    /// <summary>
    /// Maps the Glazing schema to a glass surface with a fixed alpha of 0.3. Its albedo comes from
    /// the transmittance setting.
    /// </summary>
    private MaterialData ImportFromAssetGlazing(Asset appearance)
    {
        var materialData = ImportFromRenderMaterial(appearance, out var renderTextureTint);
        var materialAppearance = materialData.Appearance;

        var colorByObjectProperty = appearance.Get(Glazing.GlazingColorByObject);
        var colorByObject = (colorByObjectProperty == null) ? false : colorByObjectProperty.AsBoolean();

        var transmittanceProperty = appearance.Get(Glazing.GlazingTransmittanceColor);
        // A missing transmittance setting falls back to Clear, which is then resolved through the
        // preset table below.
        var transmittance = (transmittanceProperty == null) ? GlazingTransmittanceColorType.Clear : transmittanceProperty.AsEnum<GlazingTransmittanceColorType>();

        var (transmittanceMapColor, transmittanceMapTexture) = GetColorOrTexture(appearance.Get(Glazing.GlazingTransmittanceMap)) ??
                                                                (new Vector3(0.776f, 0.827f, 0.769f), null);

        var noLevelsProperty = appearance.Get(Glazing.GlazingNoLevels);
        var noLevels = (noLevelsProperty == null) ? 4 : noLevelsProperty.AsInteger();

        var reflectanceProperty = appearance.Get(Glazing.GlazingReflectance);
        var reflectance = (reflectanceProperty == null) ? 0.15 : reflectanceProperty.AsDouble();

        materialAppearance.SurfaceType = MaterialAsset.TypeGlass;
        materialAppearance.Alpha = 0.3f;

        // Only Custom transmittance reads the transmittance map. Its texture wins over its color,
        // and the color defaults to the constant above.
        if (transmittance == GlazingTransmittanceColorType.Custom)
        {
            if (transmittanceMapTexture != null)
            {
                materialAppearance.AlbedoMap = ToTextureDeclaration(transmittanceMapTexture, false);
            }
            else
            {
                materialAppearance.AlbedoColor = transmittanceMapColor;
            }
        }
        else
        {
            // Any preset not found in GlazingProperties leaves the albedo from the render material
            // unchanged.
            if (GlazingProperties.TryGetValue(transmittance, out var color))
            {
                materialAppearance.AlbedoColor = color;
            }
        }
        ApplyTintToAlbedo(materialAppearance, renderTextureTint);
        // Reflectance is assigned directly to Reflectiveness rather than through SetReflectivity.
        // It defaults to 0.15.
        materialAppearance.Reflectiveness = reflectance;
        return materialData;
    }

    /// <summary>
    /// Maps the Hardwood schema to a wood surface. It uses the color texture, an optional tint,
    /// finish presets for roughness and reflectivity, imperfection bump, and keywords.
    /// </summary>
    private MaterialData ImportFromAssetHardwood(Asset appearance)
    {
        var materialData = ImportFromRenderMaterial(appearance, out var renderTextureTint);
        var materialAppearance = materialData.Appearance;

        var colorTexture = GetTexture(appearance.Get(Hardwood.HardwoodColor));

        var tintColorProperty = appearance.Get(Hardwood.HardwoodTintColor);
        var tintColor = (tintColorProperty == null) ? Vector3.One : tintColorProperty.AsColor();

        var tintEnabledProperty = appearance.Get(Hardwood.HardwoodTintEnabled);
        var tintEnabled = (tintEnabledProperty == null) ? HardwoodTintEnabledType.False : tintEnabledProperty.AsEnum<HardwoodTintEnabledType>();

        var finishProperty = appearance.Get(Hardwood.HardwoodFinish);
        var finish = (finishProperty == null) ? HardwoodFinishType.Unfinished : finishProperty.AsEnum<HardwoodFinishType>();

        var applicationProperty = appearance.Get(Hardwood.HardwoodApplication);
        var application = (applicationProperty == null) ? HardwoodApplicationType.Flooring : applicationProperty.AsEnum<HardwoodApplicationType>();

        var imperfectionsProperty = appearance.Get(Hardwood.HardwoodImperfections);
        var imperfections = (imperfectionsProperty == null) ? HardwoodImperfectionsType.Automatic : imperfectionsProperty.AsEnum<HardwoodImperfectionsType>();

        var imperfectionsAmountProperty = appearance.Get(Hardwood.HardwoodImperfectionsAmount);
        // The default imperfection amount of 0.3 becomes a height amount of 0.03, because both
        // bump paths below divide it by 10.
        var imperfectionsAmount = (imperfectionsAmountProperty == null) ? 0.3 : imperfectionsAmountProperty.AsDouble();

        var imperfectionsShaderTexture = GetHeightTexture(appearance.Get(Hardwood.HardwoodImperfectionsShader), imperfectionsAmount / 10.0);

        // ------------------------------------------------------------------------

        materialAppearance.SurfaceType = MaterialAsset.TypeWood;

        // Without a color texture, the albedo map and color are left as the render material set
        // them.
        if (colorTexture != null)
        {
            materialAppearance.AlbedoMap = ToTextureDeclaration(colorTexture, false);
        }

        // A tint is mixed in through a fade processor at a fixed 0.5, blending the current albedo
        // map halfway toward the tint color.
        if (tintEnabled == HardwoodTintEnabledType.True)
        {
            materialAppearance.AlbedoMap = AddImageProcessor(materialAppearance.AlbedoMap, new ImageFadeImageProcessor()
            {
                Color = tintColor,
                ImageFade = 0.5,
            });
        }
        ApplyTintToAlbedo(materialAppearance, renderTextureTint);

        // The finish selects preset glossiness and reflectivity values. A finish missing from
        // HardwoodProperties keeps the render material's roughness and reflectivity.
        if (HardwoodProperties.TryGetValue(finish, out var hardwoodProperties))
        {
            // Roughness is again 1 minus glossiness. A preset glossiness of 0.9 would give 0.1.
            materialAppearance.Roughness = 1.0 - hardwoodProperties.glossiness;
            SetReflectivity(materialAppearance, hardwoodProperties.reflectivityAt0Degree, hardwoodProperties.reflectivityAt90Degree);
        }

        switch (imperfections)
        {
            // Automatic imperfections reuse the color texture as a height map. Its path,
            // transformation, brightness and invert flag are copied, so the bump lines up with the
            // wood grain. Nothing is set when there is no color texture.
            case HardwoodImperfectionsType.Automatic:
                if (colorTexture != null)
                {
                    SetNormalMap(materialAppearance, new NormalTextureData()
                    {
                        Path = colorTexture.Path,
                        Transformation = colorTexture.Transformation,
                        Brightness = colorTexture.Brightness,
                        Invert = colorTexture.Invert,
                        IsHeightMap = true,
                        Amount = imperfectionsAmount / 10.0
                    });
                }
                break;
            // Custom imperfections use the shader texture, which was scaled by the same amount
            // divided by 10.
            case HardwoodImperfectionsType.Custom:
                SetNormalMap(materialAppearance, imperfectionsShaderTexture);
                break;
        }

        // Finishes not listed here add no finish keyword.
        switch (finish)
        {
            case HardwoodFinishType.Glossy:
                materialData.AddKeyword("glossy");
                break;
            case HardwoodFinishType.Semigloss:
                materialData.AddKeyword("semi-gloss");
                break;
            case HardwoodFinishType.Satin:
                materialData.AddKeyword("satin");
                break;
        }

        // Application values other than the two listed add no keyword.
        switch (application)
        {
            case HardwoodApplicationType.Flooring:
                materialData.AddKeyword("application-flooring");
                break;
            case HardwoodApplicationType.Furniture:
                materialData.AddKeyword("application-furniture");
                break;
        }

        return materialData;
    }

    /// <summary>
    /// Maps the Masonry/CMU schema to a masonry surface. It sets a color or texture, an optional
    /// custom pattern bump, presets keyed by type and application, and keywords.
    /// </summary>
    private MaterialData ImportFromAssetMasonry(Asset appearance)
    {
        var materialData = ImportFromRenderMaterial(appearance, out var renderTextureTint);
        var materialAppearance = materialData.Appearance;

        var typeProperty = appearance.Get(MasonryCMU.MasonryCMUType);
        var type = (typeProperty == null) ? MasonryCMUType.Masonry : typeProperty.AsEnum<MasonryCMUType>();

        var colorByObjectProperty = appearance.Get(MasonryCMU.MasonryCMUColorByObject);
        var colorByObject = (colorByObjectProperty == null) ? false : colorByObjectProperty.AsBoolean();

        var (color, colorTexture) = GetColorOrTexture(appearance.Get(MasonryCMU.MasonryCMUColor)) ??
                                    (new Vector3(0.471f), null);

        var applicationProperty = appearance.Get(MasonryCMU.MasonryCMUApplication);
        var application = (applicationProperty == null) ? MasonryCMUApplicationType.Unfinished : applicationProperty.AsEnum<MasonryCMUApplicationType>();

        var patternShaderProperty = appearance.Get(MasonryCMU.MasonryCMUPattern);
        var patternShader = (patternShaderProperty == null) ? MasonryCMUPatternType.None : patternShaderProperty.AsEnum<MasonryCMUPatternType>();

        var patternHeightProperty = appearance.Get(MasonryCMU.MasonryCMUPatternHeight);
        var patternHeight = (patternHeightProperty == null) ? 0.15 : patternHeightProperty.AsDouble();

        // The pattern height is halved for the height map. The default of 0.15 gives 0.075.
        var patternShaderTexture = GetHeightTexture(appearance.Get(MasonryCMU.MasonryCMUPatternMap), patternHeight / 2.0);

        // ------------------------------------------------------------------------

        materialAppearance.SurfaceType = MaterialAsset.TypeMasonry;

        // The color texture takes precedence over the flat color, which defaults to a grey of
        // 0.471 in every channel.
        if (colorTexture != null)
        {
            materialAppearance.AlbedoMap = ToTextureDeclaration(colorTexture, false);
        }
        else
        {
            materialAppearance.AlbedoColor = color;
        }
        ApplyTintToAlbedo(materialAppearance, renderTextureTint);

        // Only a Custom pattern sets a normal map. Other pattern values leave the normal map
        // unchanged.
        if (patternShader == MasonryCMUPatternType.Custom)
        {
            SetNormalMap(materialAppearance, patternShaderTexture);
        }

        // Presets are looked up by the pair of type and application. An unmatched pair keeps the
        // render material's roughness and reflectivity.
        if (MasonryProperties.TryGetValue((type, application), out var masonryProperties))
        {
            materialAppearance.Roughness = 1.0 - masonryProperties.glossiness;
            // Only the 0-degree reflectivity comes from the preset. The 90-degree value is fixed
            // at 0.5.
            SetReflectivity(materialAppearance, masonryProperties.reflectivity, 0.5);
        }

        // Plain masonry gets no type keyword. Only CMU is tagged.
        if (type == MasonryCMUType.CMU)
        {
            materialData.AddKeyword("cmu");
        }

        // Each of the three shown application values adds its own keyword. Any other value adds
        // none.
        switch (application)
        {
            case MasonryCMUApplicationType.Glossy:
                materialData.AddKeyword("glossy");
                break;
            case MasonryCMUApplicationType.Matte:
                materialData.AddKeyword("mate");
                break;
            case MasonryCMUApplicationType.Unfinished:
                materialData.AddKeyword("unfinished");
                break;
        }

        return materialData;
    }
}
#pragma warning restore CC0022
