using System.Globalization;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Layer and lumber material for the sub-fascia, rake board and outlooker leaves, and the lumber
/// grain mapping of those pieces once they sit in the block definition.
/// </summary>
internal static class CommonTrussEaveGableFramingPresentation
{
    private const string ObjectType = "EAVE_GABLE_FRAMING";
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    /// <summary>
    /// A framing-specific mode key, so the truss, batten and heel-block readers never pick it up.
    /// </summary>
    private const string MaterialModeKey = "talbelix_framing_material_mode";
    private const string GrainModeKey = "talbelix_grain_mode";
    private const string GrainAngleKey = "talbelix_grain_angle_radians";

    /// <summary>
    /// Returns one attribute set per leaf, in leaf order, all on the roof frame layer.
    /// </summary>
    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussEaveGableFramingRhinoLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);

        int layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofFrame, "roof_frame")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        bool materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        bool woodEnabled = materialsEnabled && IsWood(settings.Materials.LumberTexture);
        // The same lumber material names as the trusses, so all lumber shares one document
        // material; -1 leaves the layer material in effect.
        int materialIndex = !materialsEnabled
            ? -1
            : woodEnabled
                ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                    doc,
                    CommonTrussRhinoPresentation.WoodLumberMaterialName,
                    CommonTrussRhinoPresentation.LumberTextureFileName,
                    CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                : EnsureSolidLumberMaterial(doc, settings.Materials.LumberColor);

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussEaveGableFramingRhinoLeaf leaf in leaves)
        {
            var item = new ObjectAttributes
            {
                Name = leaf.Spec.VisibleName,
                LayerIndex = layerIndex,
                WireDensity = woodEnabled ? -1 : 1
            };
            SetMetadata(leaf.Geometry, item, leaf.Spec.GrainMode, leaf.Spec.GrainAngleRadians, materialsEnabled, woodEnabled);
            if (materialIndex >= 0)
            {
                item.MaterialIndex = materialIndex;
                item.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                item.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
            attributes.Add(item);
        }

        return attributes;
    }

    /// <summary>
    /// Maps lumber grain onto every WOOD framing piece of the definition: grain mode "Y" runs the
    /// grain along the building, "XZ" along the stored angle in the truss plane.
    /// </summary>
    public static void ApplyNativeTextureMappings(RhinoDoc doc, int definitionIndex)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (definitionIndex < 0)
        {
            return;
        }

        InstanceDefinition? definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted)
        {
            return;
        }

        RhinoObject[]? objects = definition.GetObjects();
        if (objects is null)
        {
            return;
        }

        foreach (RhinoObject? item in objects)
        {
            // Pieces without framing metadata, without the wood texture or with an unreadable
            // grain are left as they are.
            if (item?.Geometry is null
                || !TryReadWoodMetadata(item.Geometry, item.Attributes, out string grainMode, out double grainAngle))
            {
                continue;
            }

            var mapping = CommonTrussNativeTexturePresentation.CreateLumberMapping(
                doc,
                item.Geometry,
                grainMode,
                grainAngle,
                false);
            CommonTrussNativeTexturePresentation.ApplyMapping(doc, item, CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
        }
    }

    /// <summary>
    /// The builder has already put the grain on the geometry; the same keys go on the attributes
    /// too, so the mapping pass can read them from either.
    /// </summary>
    private static void SetMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        string grainMode,
        double grainAngleRadians,
        bool materialsEnabled,
        bool woodEnabled)
    {
        string materialMode = !materialsEnabled ? "NONE" : woodEnabled ? "WOOD" : "SOLID";
        string angle = grainAngleRadians.ToString("R", CultureInfo.InvariantCulture);
        geometry.SetUserString(ObjectTypeKey, ObjectType);
        geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        geometry.SetUserString(MaterialModeKey, materialMode);
        attributes.SetUserString(ObjectTypeKey, ObjectType);
        attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        attributes.SetUserString(MaterialModeKey, materialMode);
        attributes.SetUserString(GrainModeKey, grainMode);
        attributes.SetUserString(GrainAngleKey, angle);
    }

    private static bool TryReadWoodMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string grainMode,
        out double grainAngle)
    {
        grainMode = string.Empty;
        grainAngle = 0.0;
        string objectType = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey));
        string materialMode = FirstValue(geometry.GetUserString(MaterialModeKey), attributes.GetUserString(MaterialModeKey));
        if (!string.Equals(objectType, ObjectType, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(materialMode, "WOOD", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        grainMode = FirstValue(geometry.GetUserString(GrainModeKey), attributes.GetUserString(GrainModeKey));
        string angleText = FirstValue(geometry.GetUserString(GrainAngleKey), attributes.GetUserString(GrainAngleKey));
        return grainMode.Length > 0
            && double.TryParse(angleText, NumberStyles.Float, CultureInfo.InvariantCulture, out grainAngle)
            && double.IsFinite(grainAngle);
    }

    /// <summary>
    /// An existing "talbelix_lumber" is reused as it is, as the other lumber presentations do.
    /// </summary>
    private static int EnsureSolidLumberMaterial(RhinoDoc doc, RgbColor color)
    {
        var material = new Material
        {
            Name = CommonTrussRhinoPresentation.SolidLumberMaterialName,
            DiffuseColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B)
        };
        int existing = doc.Materials.Find(material.Name, true);
        if (existing >= 0)
        {
            return existing;
        }

        int index = doc.Materials.Add(material);
        if (index < 0)
        {
            throw new InvalidOperationException($"Rhino could not create material '{material.Name}'.");
        }
        return index;
    }

    private static int EnsureFlatLayer(RhinoDoc doc, string? configuredName, string fallbackName)
    {
        string name = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        int existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        int index = doc.Layers.Add(new Layer { Name = name });
        if (index < 0)
        {
            throw new InvalidOperationException($"Rhino could not create the configured eave/gable framing layer '{name}'.");
        }
        return index;
    }

    private static string FirstValue(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();

    private static bool IsYes(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

    private static bool IsWood(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "WOOD", StringComparison.OrdinalIgnoreCase);
}
