/*
 * Builds the Rhino object attributes for Roof Return sheathing leaves: name, layer, user-string
 * metadata and, when materials are on, a document material. A later pass uses that metadata to
 * apply planar texture mappings to the objects of a block definition. Prepare writes the keys onto
 * the attributes. ApplyNativeTextureMappings reads them back through TryReadMetadata, which checks
 * geometry user strings before attribute user strings. Only objects tagged ROOF_RETURN_SHEATHING
 * with the material flag "YES" get a mapping.
 */
using System.Drawing;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofReturnSheathingPresentation
{
    private const string MaterialPrefix = "talbelix_roof_sheathing";
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialEnabledKey = "talbelix_material_enabled";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussRoofReturnSheathingRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);
        // When the layers option is YES or ON, every leaf goes on one configured layer (created if
        // needed); otherwise it goes on the default layer.
        int layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofSheath, "roof_sheath")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        // The flag is also written to each object as YES or NO, so the mapping pass can skip
        // objects that were prepared with materials turned off.
        bool materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussRoofReturnSheathingRhinoLeaf leaf in leaves)
        {
            var objectAttributes = new ObjectAttributes
            {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            objectAttributes.SetUserString(ObjectTypeKey, "ROOF_RETURN_SHEATHING");
            objectAttributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
            objectAttributes.SetUserString("talbelix_return_kind", leaf.Spec.Kind);
            objectAttributes.SetUserString("talbelix_return_side", leaf.Spec.Side);
            objectAttributes.SetUserString("talbelix_return_location", leaf.Spec.Location);
            objectAttributes.SetUserString("talbelix_material_id", leaf.Spec.MaterialId);
            // Each axis is stored as three keys, prefix plus "_x", "_y" and "_z", which TryVector
            // reads back.
            SetVector(objectAttributes, "talbelix_slope_axis", leaf.Spec.SlopeAxis);
            SetVector(objectAttributes, "talbelix_transverse_axis", leaf.Spec.TransverseAxis);
            if (materialsEnabled)
            {
                // Custom material ids resolve through the custom library with this prefix and a
                // fallback color. Built-in ids get an image material named by MaterialName, with
                // the file taken from Asset, which throws for an unsupported id.
                objectAttributes.MaterialIndex = CommonTrussCustomMaterialPresentation.IsCustomId(leaf.Spec.MaterialId)
                    ? CommonTrussCustomMaterialPresentation.EnsureMaterial(
                        doc, customMaterials, leaf.Spec.MaterialId, MaterialPrefix,
                        Color.FromArgb(221, 221, 221), CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                    : CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                        doc, MaterialName(leaf.Spec.MaterialId), Asset(leaf.Spec.MaterialId).FileName, CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                // The object takes both its material and its display color from the material
                // assigned above rather than from its layer.
                objectAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                objectAttributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
            attributes.Add(objectAttributes);
        }
        return attributes;
    }

    public static void ApplyNativeTextureMappings(
        RhinoDoc doc, int definitionIndex, CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        // A negative index, a missing or deleted definition, or no objects makes the call a no-op
        // rather than an error.
        if (definitionIndex < 0) return;
        InstanceDefinition? definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted) return;
        RhinoObject[]? objects = definition.GetObjects();
        if (objects is null) return;
        foreach (RhinoObject objectInstance in objects)
        {
            // Objects without complete sheathing metadata, or with materials disabled, are skipped
            // quietly.
            if (objectInstance?.Geometry is null ||
                !TryReadMetadata(objectInstance.Geometry, objectInstance.Attributes,
                    out string materialId, out Vector3d slope, out Vector3d transverse))
                continue;
            // The axes are normalized so the planar mapping gets unit directions; if that fails,
            // the call throws instead of skipping the object.
            if (!slope.Unitize() || !transverse.Unitize())
                throw new InvalidOperationException(
                    $"Invalid Roof Return sheathing mapping axes for '{objectInstance.Attributes.Name}'.");
            CommonTrussCustomMaterialPresentation.Resolved? custom =
                CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                    ? CommonTrussCustomMaterialPresentation.Resolve(
                        customMaterials, materialId, MaterialPrefix, Color.FromArgb(221, 221, 221))
                    : null;
            // A custom material that resolves to something other than a texture needs no mapping.
            if (custom is not null && !custom.IsTexture) continue;
            // Built-in ids take their file and tile sizes from the Asset table; custom textures
            // supply their own path and U/V inch sizes.
            RoofSheathingAsset asset = custom is null
                ? Asset(materialId)
                : new(custom.TexturePath, custom.UInches, custom.VInches);
            // Only built-in ids ending in "_HORZ" (any case) swap the axes, for example "ply_horz"
            // maps U along the transverse axis and V along the slope; custom ids never swap.
            bool swapAxes = !CommonTrussCustomMaterialPresentation.IsCustomId(materialId) &&
                            materialId.EndsWith("_HORZ", StringComparison.OrdinalIgnoreCase);
            Vector3d u = swapAxes ? transverse : slope;
            Vector3d v = swapAxes ? slope : transverse;
            var mapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                doc, u, v, asset.UInches, asset.VInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(doc, objectInstance, CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
        }
    }

    private static bool TryReadMetadata(
        GeometryBase geometry, ObjectAttributes attributes, out string materialId,
        out Vector3d slope, out Vector3d transverse)
    {
        // The out values are reset first so every false return leaves an empty id and zero
        // vectors.
        materialId = string.Empty;
        slope = Vector3d.Zero;
        transverse = Vector3d.Zero;
        string objectType = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey));
        string enabled = FirstValue(geometry.GetUserString(MaterialEnabledKey), attributes.GetUserString(MaterialEnabledKey));
        if (!string.Equals(objectType, "ROOF_RETURN_SHEATHING", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(enabled, "YES", StringComparison.OrdinalIgnoreCase))
            return false;
        materialId = FirstValue(geometry.GetUserString("talbelix_material_id"), attributes.GetUserString("talbelix_material_id"));
        // A usable result needs a non-blank material id and both axes present, finite and
        // non-zero.
        return materialId.Length > 0 &&
               TryVector(geometry, attributes, "talbelix_slope_axis", out slope) &&
               TryVector(geometry, attributes, "talbelix_transverse_axis", out transverse);
    }

    private static bool TryVector(
        GeometryBase geometry, ObjectAttributes attributes, string prefix, out Vector3d vector)
    {
        vector = Vector3d.Zero;
        if (!TryDouble(FirstValue(geometry.GetUserString(prefix + "_x"), attributes.GetUserString(prefix + "_x")), out double x) ||
            !TryDouble(FirstValue(geometry.GetUserString(prefix + "_y"), attributes.GetUserString(prefix + "_y")), out double y) ||
            !TryDouble(FirstValue(geometry.GetUserString(prefix + "_z"), attributes.GetUserString(prefix + "_z")), out double z))
            return false;
        vector = new(x, y, z);
        // A vector counts only when all three components parse and its length is above zero
        // tolerance.
        return vector.IsValid && vector.Length > RhinoMath.ZeroTolerance;
    }

    private static void SetVector(
        ObjectAttributes attributes, string prefix, CommonTrussRoofReturnVector3 vector)
    {
        attributes.SetUserString(prefix + "_x", vector.X.ToString("R", CultureInfo.InvariantCulture));
        attributes.SetUserString(prefix + "_y", vector.Y.ToString("R", CultureInfo.InvariantCulture));
        attributes.SetUserString(prefix + "_z", vector.Z.ToString("R", CultureInfo.InvariantCulture));
    }

    private static bool TryDouble(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// Ids are trimmed and upper-cased before matching, so " osb " selects the "OSB" entry; any
    /// other id throws.
    /// </summary>
    private static RoofSheathingAsset Asset(string materialId) => materialId.Trim().ToUpperInvariant() switch
    {
        "OSB" => new("WOOD_OSB.jpg", 12.0, 9.875),
        "OSB_HORZ" => new("WOOD_OSB_HORZ.jpg", 96.0, 96.0),
        "PLY" => new("WOOD_PLYWOOD2.jpg", 96.0, 48.0),
        "PLY_HORZ" => new("WOOD_PLY_HORZ.jpg", 96.0, 96.0),
        _ => throw new InvalidOperationException(
            $"Unsupported Common/Fink roof-sheathing material '{materialId}'.")
    };

    private static string MaterialName(string materialId) =>
        $"talbelix_roof_sheathing_{materialId.Trim().ToLowerInvariant()}";

    /// <summary>
    /// A blank configured name falls back to the given default. An existing layer found by full
    /// path is reused; otherwise a new layer whose name is the path is added, and a failed add
    /// throws.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        string path = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        int existing = doc.Layers.FindByFullPath(path, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex) return existing;
        int index = doc.Layers.Add(new Layer { Name = path });
        if (index < 0)
            throw new InvalidOperationException($"Rhino could not create configured Roof Return sheathing layer '{path}'.");
        return index;
    }

    /// <summary>
    /// Returns the trimmed first value unless it is null or whitespace, then the trimmed second
    /// value, then an empty string, for example ("  ", " YES ") gives "YES".
    /// </summary>
    private static string FirstValue(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
    /// <summary>
    /// Accepts YES or ON in any case; null and anything else count as no.
    /// </summary>
    private static bool IsYes(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Texture file name plus the U and V sizes in inches passed to the planar mapping.
    /// </summary>
    private sealed record RoofSheathingAsset(string FileName, double UInches, double VInches);
}
