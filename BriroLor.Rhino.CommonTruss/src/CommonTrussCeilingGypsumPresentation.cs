/*
 * Turns neutral ceiling leaves into Rhino ObjectAttributes carrying a layer, a material and
 * user-string metadata, one per leaf in input order, without adding anything to the document.
 * Leaves whose Kind is CEILING_BATTEN are treated as battens, and every other Kind is treated as
 * gypsum. Prepare creates or reuses layers and materials only for the kinds present, and writes
 * the metadata onto both the leaf geometry and the attributes. ApplyNativeTextureMappings then
 * reads that metadata back from an instance definition's objects to apply wood-grain mappings. It
 * can only find battens that Prepare has already tagged.
 */
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using BriroLor.Core.Settings;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Converts the neutral flat ceiling leaves into Rhino flat-layer/material objects.
/// Rhino object attributes are created but not added here.
/// </summary>
internal static class CommonTrussCeilingGypsumPresentation
{
    /// <summary>
    /// These user-string keys are written by SetMetadata and read back by
    /// TryReadWoodBattenMetadata, so a changed key stops the mapping pass from recognising objects
    /// tagged with the old one.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    private const string MaterialModeKey = "talbelix_ceiling_material_mode";
    private const string GrainModeKey = "talbelix_grain_mode";
    private const string GrainAngleKey = "talbelix_grain_angle_radians";
    private const string LocationKey = "talbelix_batten_location";
    private const string StationIndexKey = "talbelix_batten_station_index";

    /// <summary>
    /// Empty input returns an empty list before the document is touched. Otherwise the result has
    /// exactly one entry per leaf, in the same order, so callers can pair entries with leaves by
    /// position.
    /// </summary>
    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussCeilingGypsumRhinoLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);

        if (leaves.Count == 0)
        {
            return Array.Empty<ObjectAttributes>();
        }

        // These flags keep layer and material creation to the kinds actually present, so a
        // batten-only run adds no gypsum layer or gypsum material.
        bool anyGypsum = leaves.Any(leaf =>
            string.Equals(leaf.Kind, "GYPSUM_CEILING", StringComparison.OrdinalIgnoreCase));
        bool anyBatten = leaves.Any(leaf =>
            string.Equals(leaf.Kind, "CEILING_BATTEN", StringComparison.OrdinalIgnoreCase));
        bool layersEnabled = IsYes(settings.Layers.LayersOption);
        int defaultLayer = CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        // When layers are off, or no leaf of that kind exists, both kinds fall back to the
        // document's default layer.
        int gypsumLayer = layersEnabled && anyGypsum
            ? EnsureFlatLayer(doc, settings.Layers.WallGypsum, "wall_gypsum")
            : defaultLayer;
        int battenLayer = layersEnabled && anyBatten
            ? EnsureFlatLayer(doc, settings.Layers.RoofBatten, "roof_batten")
            : defaultLayer;

        bool materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        bool woodEnabled = materialsEnabled && IsWood(settings.Materials.LumberTexture);
        int gypsumMaterial = materialsEnabled && anyGypsum
            ? EnsureGypsumMaterial(doc, settings.Sheathing.GypsumColor)
            : -1;
        // Battens get the image-textured wood material when materials are on and LumberTexture is
        // YES or WOOD, and otherwise a solid lumber colour. The value stays -1 when materials are
        // off or no batten exists.
        int battenMaterial = materialsEnabled && anyBatten
            ? woodEnabled
                ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                    doc, CommonTrussRhinoPresentation.WoodLumberMaterialName, CommonTrussRhinoPresentation.LumberTextureFileName, CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                : EnsureSolidLumberMaterial(doc, settings.Materials.LumberColor)
            : -1;

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussCeilingGypsumRhinoLeaf leaf in leaves)
        {
            bool isBatten = string.Equals(leaf.Kind, "CEILING_BATTEN", StringComparison.OrdinalIgnoreCase);
            // WireDensity is -1 only for battens that carry the wood texture, and 1 for gypsum and
            // untextured battens.
            var objectAttributes = new ObjectAttributes
            {
                Name = leaf.Name,
                LayerIndex = isBatten ? battenLayer : gypsumLayer,
                WireDensity = isBatten && woodEnabled ? -1 : 1
            };
            SetMetadata(leaf, objectAttributes, materialsEnabled, woodEnabled);

            int material = isBatten ? battenMaterial : gypsumMaterial;
            // A negative index leaves the material and colour sources at their attribute defaults
            // rather than pointing them at a material.
            if (material >= 0)
            {
                objectAttributes.MaterialIndex = material;
                objectAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                objectAttributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(objectAttributes);
        }

        return attributes;
    }

    /// <summary>
    /// Returns silently for a negative index, a missing or deleted definition, or a null object
    /// list. Each remaining object gets its own mapping, built from its geometry and the grain data
    /// stored on it.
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

        RhinoObject?[]? objects = definition.GetObjects();
        if (objects is null)
        {
            return;
        }

        foreach (RhinoObject? rhinoObject in objects)
        {
            // Null entries, objects without geometry, and anything not tagged as a wood-textured
            // batten with valid grain data are skipped.
            if (rhinoObject?.Geometry is not { } geometry ||
                !TryReadWoodBattenMetadata(geometry, rhinoObject.Attributes, out string grainMode, out double grainAngle))
            {
                continue;
            }

            TextureMapping mapping = CommonTrussNativeTexturePresentation.CreateLumberMapping(doc, geometry, grainMode, grainAngle, false);
            CommonTrussNativeTexturePresentation.ApplyMapping(doc, rhinoObject, CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
        }
    }

    /// <summary>
    /// The same keys go onto both the geometry and the attributes, so either copy lets the reader
    /// identify the object. The mode is NONE when materials are off, WOOD only for battens with
    /// wood on, and SOLID otherwise. For example, a batten with materials on and wood off is marked
    /// SOLID.
    /// </summary>
    private static void SetMetadata(
        CommonTrussCeilingGypsumRhinoLeaf leaf,
        ObjectAttributes attributes,
        bool materialsEnabled,
        bool woodEnabled)
    {
        bool isBatten = string.Equals(
            leaf.Kind,
            "CEILING_BATTEN",
            StringComparison.OrdinalIgnoreCase);
        string materialMode = !materialsEnabled
            ? "NONE"
            : isBatten && woodEnabled
                ? "WOOD"
                : "SOLID";

        leaf.Geometry.SetUserString(ObjectTypeKey, leaf.Kind);
        leaf.Geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        leaf.Geometry.SetUserString(MaterialModeKey, materialMode);
        attributes.SetUserString(ObjectTypeKey, leaf.Kind);
        attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        attributes.SetUserString(MaterialModeKey, materialMode);

        if (!isBatten)
        {
            return;
        }

        // The "R" format with the invariant culture gives a string that the invariant-culture
        // TryParse in the reader turns back into the same value on any machine locale.
        string angle = leaf.GrainAngleRadians.ToString("R", CultureInfo.InvariantCulture);
        leaf.Geometry.SetUserString(GrainModeKey, leaf.GrainMode);
        leaf.Geometry.SetUserString(GrainAngleKey, angle);
        attributes.SetUserString(GrainModeKey, leaf.GrainMode);
        attributes.SetUserString(GrainAngleKey, angle);
        // Location and station index are stored on the attributes only, not on the geometry.
        attributes.SetUserString(LocationKey, leaf.Location);
        attributes.SetUserString(StationIndexKey, leaf.StationIndex.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Each value is taken from the geometry first and from the attributes only when the geometry
    /// copy is blank. The method succeeds only for type CEILING_BATTEN with mode WOOD, a non-empty
    /// grain mode, and an angle that parses to a finite number. On failure the out values may hold
    /// partial results.
    /// </summary>
    private static bool TryReadWoodBattenMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string grainMode,
        out double grainAngle)
    {
        grainMode = string.Empty;
        grainAngle = 0.0;

        string objectType = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey));
        string materialMode = FirstValue(geometry.GetUserString(MaterialModeKey), attributes.GetUserString(MaterialModeKey));
        if (!string.Equals(objectType, "CEILING_BATTEN", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(materialMode, "WOOD", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        grainMode = FirstValue(geometry.GetUserString(GrainModeKey), attributes.GetUserString(GrainModeKey));
        string rawAngle = FirstValue(geometry.GetUserString(GrainAngleKey), attributes.GetUserString(GrainAngleKey));
        return grainMode.Length > 0 &&
               double.TryParse(rawAngle, NumberStyles.Float, CultureInfo.InvariantCulture, out grainAngle) &&
               double.IsFinite(grainAngle);
    }

    /// <summary>
    /// Materials are looked up by name with deleted ones ignored. An existing material is returned
    /// unchanged, so the configured colour only takes effect when the material is first created. A
    /// failed Add throws rather than returning -1.
    /// </summary>
    private static int EnsureGypsumMaterial(RhinoDoc doc, RgbColor color)
    {
        int existing = doc.Materials.Find("talbelix_gypsum", true);
        if (existing >= 0)
        {
            return existing;
        }

        var material = new Material { Name = "talbelix_gypsum", DiffuseColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B) };
        int index = doc.Materials.Add(material);
        if (index < 0)
        {
            throw new InvalidOperationException("Rhino could not create material 'talbelix_gypsum'.");
        }
        return index;
    }

    private static int EnsureSolidLumberMaterial(RhinoDoc doc, RgbColor color)
    {
        // Like the gypsum material, an existing "talbelix_lumber" is returned as is, and the
        // colour passed in only applies when the material is first created.
        var material = new Material { Name = CommonTrussRhinoPresentation.SolidLumberMaterialName, DiffuseColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B) };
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

    /// <summary>
    /// A blank configured name falls back to the given default, and other names are trimmed. A
    /// layer already at that full path is reused. Otherwise a new layer with no parent is added,
    /// and a failed Add throws.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        string layerName = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        int index = doc.Layers.FindByFullPath(layerName, RhinoMath.UnsetIntIndex);
        if (index != RhinoMath.UnsetIntIndex)
        {
            return index;
        }

        var layer = new Layer { Name = layerName };
        index = doc.Layers.Add(layer);
        if (index < 0)
        {
            throw new InvalidOperationException($"Rhino could not create configured ceiling layer '{layerName}'.");
        }
        return index;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. For example, ("  ", " WOOD ") gives "WOOD", and
    /// two null or blank inputs give an empty string.
    /// </summary>
    private static string FirstValue(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first!.Trim();
    /// <summary>
    /// Only YES or ON, in any letter case, count as enabled. Any other value, including null, is
    /// false.
    /// </summary>
    private static bool IsYes(string value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only YES or WOOD, in any letter case, select the image-textured lumber material.
    /// </summary>
    private static bool IsWood(string value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "WOOD", StringComparison.OrdinalIgnoreCase);
}
