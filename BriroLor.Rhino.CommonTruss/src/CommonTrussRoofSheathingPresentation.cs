/*
 * Prepares Rhino object attributes for roof-sheathing leaves and later applies planar texture
 * mappings to the matching objects inside a block definition. Prepare places every leaf on one
 * layer, writes type, side, material and outward-normal metadata as user strings, and, when
 * materials are enabled, assigns either a custom material or a built-in image material.
 * ApplyNativeTextureMappings reads that metadata back through TryReadMetadata, taking a geometry
 * value before an attribute value. It builds a slope axis from the stored normal and side and
 * sizes a planar mapping from the material's tile dimensions. Objects only receive a mapping if
 * they carry the "ROOF_SHEATHING" type and the "YES" material flag that Prepare writes.
 */
using System.Drawing;
using System.Globalization;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofSheathingPresentation
{
    /// <summary>
    /// Prefix passed to the custom-material helpers.
    /// </summary>
    private const string MaterialPrefix = "talbelix_roof_sheathing";
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string SideKey = "talbelix_roof_side";
    private const string MaterialIdKey = "talbelix_material_id";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    /// <summary>
    /// Only the X and Z normal components are stored; the mapping code rebuilds the normal with Y =
    /// 0.
    /// </summary>
    private const string NormalXKey = "talbelix_roof_normal_x";
    private const string NormalZKey = "talbelix_roof_normal_z";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussRoofSheathingRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);

        // YES or ON selects a named layer, created if missing; otherwise the default layer is
        // used. Every leaf gets the same layer index.
        var layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofSheath, "roof_sheath")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (var leaf in leaves)
        {
            var attr = new ObjectAttributes
            {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1,
            };
            attr.SetUserString(ObjectTypeKey, "ROOF_SHEATHING");
            attr.SetUserString(SideKey, leaf.Spec.Side);
            attr.SetUserString(MaterialIdKey, leaf.Spec.MaterialId);
            // Lets ApplyNativeTextureMappings skip objects that were prepared while materials were
            // off.
            attr.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
            // "R" with the invariant culture so TryReadMetadata can parse the exact value back.
            attr.SetUserString(
                NormalXKey,
                leaf.Spec.OutwardNormal.X.ToString("R", CultureInfo.InvariantCulture));
            attr.SetUserString(
                NormalZKey,
                leaf.Spec.OutwardNormal.Z.ToString("R", CultureInfo.InvariantCulture));
            if (materialsEnabled)
            {
                // Custom IDs resolve through the custom library; any other ID must be one of the
                // four built-in IDs in Asset, or Asset throws.
                if (CommonTrussCustomMaterialPresentation.IsCustomId(leaf.Spec.MaterialId))
                {
                    attr.MaterialIndex = CommonTrussCustomMaterialPresentation.EnsureMaterial(
                        doc,
                        customMaterials,
                        leaf.Spec.MaterialId,
                        MaterialPrefix,
                        Color.FromArgb(221, 221, 221),
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                else
                {
                    var asset = Asset(leaf.Spec.MaterialId);
                    attr.MaterialIndex = CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                        doc,
                        MaterialName(leaf.Spec.MaterialId),
                        asset.FileName,
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                // Set only when materials are enabled; otherwise the object keeps its default
                // material and color sources.
                attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attr.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(attr);
        }

        return attributes;
    }

    public static void ApplyNativeTextureMappings(
        RhinoDoc doc,
        int definitionIndex,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        // A negative index means there is no definition to map, so this returns without error.
        if (definitionIndex < 0)
        {
            return;
        }

        var definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted)
        {
            return;
        }

        var objects = definition.GetObjects();
        if (objects is null)
        {
            return;
        }

        foreach (var obj in objects)
        {
            // Objects without the sheathing metadata, or with materials disabled, are left
            // untouched.
            if (obj?.Geometry is null ||
                !TryReadMetadata(
                    obj.Geometry,
                    obj.Attributes,
                    out var materialId,
                    out var side,
                    out var normalX,
                    out var normalZ))
            {
                continue;
            }

            var customMaterial = CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                ? CommonTrussCustomMaterialPresentation.Resolve(
                    customMaterials,
                    materialId,
                    MaterialPrefix,
                    Color.FromArgb(221, 221, 221))
                : null;
            // A custom material that is not a texture needs no mapping.
            if (customMaterial is { IsTexture: false })
            {
                continue;
            }
            var asset = customMaterial is null
                ? Asset(materialId)
                : new RoofSheathingAsset(
                    customMaterial.TexturePath!,
                    customMaterial.UInches,
                    customMaterial.VInches);
            // Rebuilt in the XZ plane; Unitize fails for a zero vector, e.g. normal components (0,
            // 0), which throws.
            var outwardNormal = new Vector3d(normalX, 0, normalZ);
            if (!outwardNormal.Unitize())
            {
                throw new InvalidOperationException(
                    $"Invalid roof-sheathing normal for '{obj.Attributes.Name}'.");
            }

            // Rotates the normal 90° within the XZ plane, in opposite directions per side. LEFT
            // normal (-0.6, 0, 0.8) gives (0.8, 0, 0.6); RIGHT normal (0.6, 0, 0.8) gives (-0.8,
            // 0, 0.6), so both axes rise toward the same ridge when the normals point upward.
            var slopeAxis = side.Trim().ToUpperInvariant() switch
            {
                "LEFT" => new Vector3d(outwardNormal.Z, 0, -outwardNormal.X),
                "RIGHT" => new Vector3d(-outwardNormal.Z, 0, outwardNormal.X),
                _ => throw new InvalidOperationException("Roof sheathing side must be LEFT or RIGHT."),
            };
            if (!slopeAxis.Unitize())
            {
                throw new InvalidOperationException(
                    $"Invalid roof-sheathing slope axis for '{obj.Attributes.Name}'.");
            }

            // Only built-in "_HORZ" materials swap the axes: U runs along Y and V along the slope.
            // Custom materials always put U along the slope.
            var horizontal =
                customMaterial is null &&
                materialId.EndsWith("_HORZ", StringComparison.OrdinalIgnoreCase);
            var u = horizontal ? Vector3d.YAxis : slopeAxis;
            var v = horizontal ? slopeAxis : Vector3d.YAxis;
            // Tile size comes from the asset in inches, e.g. PLY repeats every 96 along the slope
            // and every 48 along Y.
            var mapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                doc,
                u,
                v,
                asset.UInches,
                asset.VInches,
                null);
            CommonTrussNativeTexturePresentation.ApplyMapping(doc, obj, CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
        }
    }

    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string materialId,
        out string side,
        out double normalX,
        out double normalZ)
    {
        // Outputs are set first so they hold defined values when the method returns false early.
        materialId = string.Empty;
        side = string.Empty;
        normalX = 0;
        normalZ = 0;
        // A non-blank value on the geometry wins over the one on the attributes.
        var objectType = FirstValue(
            geometry.GetUserString(ObjectTypeKey),
            attributes.GetUserString(ObjectTypeKey));
        var enabled = FirstValue(
            geometry.GetUserString(MaterialEnabledKey),
            attributes.GetUserString(MaterialEnabledKey));
        if (!string.Equals(objectType, "ROOF_SHEATHING", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(enabled, "YES", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        materialId = FirstValue(
            geometry.GetUserString(MaterialIdKey),
            attributes.GetUserString(MaterialIdKey));
        side = FirstValue(
            geometry.GetUserString(SideKey),
            attributes.GetUserString(SideKey));
        var xText = FirstValue(
            geometry.GetUserString(NormalXKey),
            attributes.GetUserString(NormalXKey));
        var zText = FirstValue(
            geometry.GetUserString(NormalZKey),
            attributes.GetUserString(NormalZKey));
        // True only when the material ID and side are non-empty and both normal components parse
        // as finite numbers.
        return materialId.Length > 0 &&
               side.Length > 0 &&
               double.TryParse(
                   xText,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out normalX) &&
               double.TryParse(
                   zText,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out normalZ) &&
               double.IsFinite(normalX) &&
               double.IsFinite(normalZ);
    }

    /// <summary>
    /// Maps a built-in ID, trimmed and matched case-insensitively, to its image file name and tile
    /// width and height in inches; any other ID throws.
    /// </summary>
    private static RoofSheathingAsset Asset(string materialId) =>
        materialId.Trim().ToUpperInvariant() switch
        {
            "OSB" => new RoofSheathingAsset("WOOD_OSB.jpg", 12, 9.875),
            "OSB_HORZ" => new RoofSheathingAsset("WOOD_OSB_HORZ.jpg", 96, 96),
            "PLY" => new RoofSheathingAsset("WOOD_PLYWOOD2.jpg", 96, 48),
            "PLY_HORZ" => new RoofSheathingAsset("WOOD_PLY_HORZ.jpg", 96, 96),
            _ => throw new InvalidOperationException(
                $"Unsupported Common/Fink roof-sheathing material '{materialId}'."),
        };

    /// <summary>
    /// The same ID always produces the same name, e.g. " OSB " becomes
    /// "talbelix_roof_sheathing_osb".
    /// </summary>
    private static string MaterialName(string materialId) =>
        "talbelix_roof_sheathing_" + materialId.Trim().ToLowerInvariant();

    /// <summary>
    /// A blank configured name falls back to the given name. An existing layer is found by full
    /// path; otherwise a new layer is added with that name, and a failed add throws.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string? configuredName, string fallbackName)
    {
        var name = string.IsNullOrWhiteSpace(configuredName)
            ? fallbackName
            : configuredName.Trim();
        var existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        var added = doc.Layers.Add(new Layer { Name = name });
        if (added < 0)
        {
            throw new InvalidOperationException(
                $"Rhino could not create the configured roof-sheathing layer '{name}'.");
        }

        return added;
    }

    /// <summary>
    /// Returns the first argument trimmed if it is non-blank, else the second trimmed, or an empty
    /// string when the second is null.
    /// </summary>
    private static string FirstValue(string? first, string? second)
    {
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first.Trim();
        }

        return second?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Case-insensitive YES or ON; null or any other text counts as off.
    /// </summary>
    private static bool IsYes(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Image file name and the tile size in inches used to scale the planar mapping.
    /// </summary>
    private sealed record RoofSheathingAsset(
        string FileName,
        double UInches,
        double VInches);
}
