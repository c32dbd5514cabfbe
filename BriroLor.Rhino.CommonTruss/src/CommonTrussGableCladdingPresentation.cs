/*
 * Runs the gable-wall cladding presentation in two passes that share state only through
 * user-string tags. Prepare builds one ObjectAttributes per leaf, in leaf order, with layer, name
 * and material. It also writes material id, axis, offsets and an enabled flag onto both the leaf
 * geometry and its attributes. ApplyNativeTextureMappings, given an instance definition index,
 * reads those tags back from each definition object and applies a planar texture mapping. The keys
 * and number formats in SetMetadata and TryReadMetadata must therefore stay in step. Prepare must
 * run first, or the mapping pass finds no tagged objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Prepares the Common/Fink gable-wall cladding attributes for one placed instance-child
/// geometry batch: layer, metadata and per-object material. Texture materials later get a
/// native planar texture mapping built from the stored material id, extrusion axis and
/// offsets. Solid colors use the native material color.
/// </summary>
internal static class CommonTrussGableCladdingPresentation {
    /// <summary>
    /// Passed to custom-material resolution; bundled material names are built in MaterialName with
    /// the same text plus an underscore.
    /// </summary>
    private const string MaterialPrefix = "talbelix_wall_cladding";
    /// <summary>
    /// Each key is written to both geometry and attributes by SetMetadata and read back by
    /// TryReadMetadata.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialIdKey = "talbelix_material_id";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    private const string AxisKey = "talbelix_cladding_axis";
    private const string VerticalOffsetKey = "talbelix_material_vertical_offset";
    private const string HorizontalOffsetKey = "talbelix_material_horizontal_offset";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussGableCladdingRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials) {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);

        // A layers option of "YES" or "ON" puts every leaf on one named layer, found or created;
        // otherwise all leaves go to the document default layer.
        var layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.WallClad, "wall_clad")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        // Ids that differ only in case share one cached document material index, so each material
        // is ensured at most once per Prepare call.
        var materialIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (var leaf in leaves) {
            // A WireDensity of -1 draws only boundary wires in wireframe.
            var objectAttributes = new ObjectAttributes {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            // Tags are written even when materials are off, with the enabled flag "NO", so the
            // mapping pass later skips those objects.
            SetMetadata(leaf.Geometry, objectAttributes, leaf.Spec, materialsEnabled);

            if (materialsEnabled) {
                if (!materialIndices.TryGetValue(leaf.Spec.MaterialId, out var materialIndex)) {
                    // Custom ids resolve through the custom material library; all other ids
                    // must be bundled cladding materials.
                    if (CommonTrussCustomMaterialPresentation.IsCustomId(leaf.Spec.MaterialId)) {
                        materialIndex = CommonTrussCustomMaterialPresentation.EnsureMaterial(
                            doc,
                            customMaterials,
                            leaf.Spec.MaterialId,
                            MaterialPrefix,
                            Color.FromArgb(0xCC, 0xCC, 0xCC));
                    } else {
                        // A non-custom id that is not in the bundled table throws here, which
                        // aborts the whole Prepare call.
                        var bundled = MaterialDefinition(leaf.Spec.MaterialId);
                        materialIndex = CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                            doc,
                            MaterialName(bundled.Id),
                            bundled.FileName);
                    }
                    materialIndices[leaf.Spec.MaterialId] = materialIndex;
                }

                // The object carries its own material and takes its display color from it, so
                // solid-color custom materials show their color without any mapping.
                objectAttributes.MaterialIndex = materialIndex;
                objectAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                objectAttributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(objectAttributes);
        }

        return attributes;
    }

    public static void ApplyNativeTextureMappings(
        RhinoDoc doc,
        int definitionIndex,
        CustomMaterialLibrary customMaterials) {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        // A negative index, a missing or deleted definition, or no objects all end the pass
        // quietly with nothing mapped.
        if (definitionIndex < 0) {
            return;
        }

        var definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted) {
            return;
        }

        var objects = definition.GetObjects();
        if (objects is null) {
            return;
        }

        foreach (var rhinoObject in objects) {
            if (rhinoObject?.Geometry is null
                || !TryReadMetadata(
                    rhinoObject.Geometry,
                    rhinoObject.Attributes,
                    out var materialId,
                    out var axis,
                    out var verticalOffset,
                    out var horizontalOffset)) {
                // Objects that are not cladding, have materials disabled, or carry malformed tags
                // are skipped without error.
                continue;
            }

            // Custom textures map with their library UV repeat inches; bundled materials
            // use their built-in repeats.
            CommonTrussCustomMaterialPresentation.Resolved? custom =
                CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                    ? CommonTrussCustomMaterialPresentation.Resolve(
                        customMaterials,
                        materialId,
                        MaterialPrefix,
                        Color.FromArgb(0xCC, 0xCC, 0xCC))
                    : null;
            if (custom is not null && !custom.IsTexture) {
                continue; // native material color carries the solid value
            }

            // Custom textures use the library path and repeat inches; every other id goes through
            // the bundled table, which throws on an unknown id.
            var material = custom is not null
                ? new GableCladdingMaterialDefinition(
                    custom.EffectiveId!,
                    custom.TexturePath!,
                    custom.UInches,
                    custom.VInches)
                : MaterialDefinition(materialId);
            // The origin offset is converted to model units inside MappingFrame, while the repeat
            // sizes are passed on still in inches.
            var frame = MappingFrame(
                doc,
                axis,
                horizontalOffset,
                verticalOffset);
            var mapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                doc,
                frame.XDirection,
                frame.VDirection,
                material.UInches,
                material.VInches,
                frame.Origin);
            CommonTrussNativeTexturePresentation.ApplyMapping(
                doc,
                rhinoObject,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                mapping);
        }
    }

    /// <summary>
    /// The id is trimmed and upper-cased before lookup, so " brick_red " matches the BRICK_RED
    /// entry and the returned definition carries the normalized id. The last two arguments of each
    /// entry are its U and V repeat inches, in the same order used for custom textures.
    /// </summary>
    internal static GableCladdingMaterialDefinition MaterialDefinition(string materialId) {
        var id = materialId.Trim().ToUpperInvariant();
        return id switch {
            "HARDI_CM_HM" => new GableCladdingMaterialDefinition(
                id, "HARDIPLANK_CEDARMILL_HEATHERED_MOSS.jpg", 5.5, 7d),
            "HARDI_CM_KB" => new GableCladdingMaterialDefinition(
                id, "HARDIPLANK_CEDARMILL_KHAKI_BROWN.jpg", 5.5, 7d),
            "HARDI_CM_CR" => new GableCladdingMaterialDefinition(
                id, "HARDIPLANK_CEDARMILL_COUNTRYLANE_RED.jpg", 5.5, 7d),
            "HARDI_CM_BB" => new GableCladdingMaterialDefinition(
                id, "HARDIPLANK_CEDARMILL_BOOTHBAY_BLUE.jpg", 5.5, 7d),
            "HARDI_CM_NG" => new GableCladdingMaterialDefinition(
                id, "HARDIPLANK_CEDARMILL_NIGHT_GRAY.jpg", 5.5, 7d),
            "HARDI_CM_SB" => new GableCladdingMaterialDefinition(
                id, "HARDIPLANK_CEDARMILL_SANDSTONE_BEIGE.jpg", 5.5, 7d),
            "BRICK_RED" => new GableCladdingMaterialDefinition(
                id, "BRICK_RED.jpg", 58d, 37d),
            "WOOD_SHINGLES" => new GableCladdingMaterialDefinition(
                id, "CEDAR_SHINGLES.jpg", 55d, 55d),
            "STUCCO_LIGHT_TAN" => new GableCladdingMaterialDefinition(
                id, "STUCCO_LIGHT_TAN.jpg", 24d, 24d),
            _ => throw new InvalidOperationException(
                $"Unsupported Common/Fink gable-wall cladding material '{materialId}'.")
        };
    }

    /// <summary>
    /// This is the lower-case counterpart of MaterialDefinition, so "HARDI_CM_HM" names the
    /// material "talbelix_wall_cladding_hardi_cm_hm".
    /// </summary>
    internal static string MaterialName(string materialId)
        => "talbelix_wall_cladding_" + materialId.Trim().ToLowerInvariant();

    private static void SetMetadata(
        Brep geometry,
        ObjectAttributes attributes,
        CommonTrussGableCladdingPanelSpec spec,
        bool materialsEnabled) {
        // The "R" format with the invariant culture matches the invariant parse in
        // TryReadMetadata, so offsets round-trip exactly.
        var verticalOffset = spec.MaterialVerticalOffsetInches
            .ToString("R", CultureInfo.InvariantCulture);
        var horizontalOffset = spec.MaterialHorizontalOffsetInches
            .ToString("R", CultureInfo.InvariantCulture);
        // The same six tags go on geometry and attributes, and the reader prefers the geometry
        // value and falls back to the attributes; the panel location is written only to the
        // attributes.
        geometry.SetUserString(ObjectTypeKey, "GABLE_WALL_CLADDING");
        geometry.SetUserString(MaterialIdKey, spec.MaterialId);
        geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        geometry.SetUserString(AxisKey, spec.Axis);
        geometry.SetUserString(VerticalOffsetKey, verticalOffset);
        geometry.SetUserString(HorizontalOffsetKey, horizontalOffset);
        attributes.SetUserString(ObjectTypeKey, "GABLE_WALL_CLADDING");
        attributes.SetUserString(MaterialIdKey, spec.MaterialId);
        attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        attributes.SetUserString(AxisKey, spec.Axis);
        attributes.SetUserString(VerticalOffsetKey, verticalOffset);
        attributes.SetUserString(HorizontalOffsetKey, horizontalOffset);
        attributes.SetUserString("talbelix_panel_location", spec.Location);
    }

    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string materialId,
        out string axis,
        out double verticalOffset,
        out double horizontalOffset) {
        // Outputs are preset so every false return leaves empty strings and zero offsets.
        materialId = string.Empty;
        axis = string.Empty;
        verticalOffset = 0;
        horizontalOffset = 0;

        var objectType = FirstValue(
            geometry.GetUserString(ObjectTypeKey),
            attributes.GetUserString(ObjectTypeKey));
        var materialEnabled = FirstValue(
            geometry.GetUserString(MaterialEnabledKey),
            attributes.GetUserString(MaterialEnabledKey));
        // Both the type and the enabled flag are compared case-insensitively, so "yes" also
        // enables mapping.
        if (!string.Equals(
                objectType,
                "GABLE_WALL_CLADDING",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(materialEnabled, "YES", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        materialId = FirstValue(
            geometry.GetUserString(MaterialIdKey),
            attributes.GetUserString(MaterialIdKey));
        axis = FirstValue(
            geometry.GetUserString(AxisKey),
            attributes.GetUserString(AxisKey));
        var verticalText = FirstValue(
            geometry.GetUserString(VerticalOffsetKey),
            attributes.GetUserString(VerticalOffsetKey));
        var horizontalText = FirstValue(
            geometry.GetUserString(HorizontalOffsetKey),
            attributes.GetUserString(HorizontalOffsetKey));
        // An empty id or axis, or an offset that does not parse, returns false. Text such as
        // "1e400" parses to infinity and is then rejected by IsFinite.
        return materialId.Length > 0
            && axis.Length > 0
            && double.TryParse(
                verticalText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out verticalOffset)
            && double.IsFinite(verticalOffset)
            && double.TryParse(
                horizontalText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out horizontalOffset)
            && double.IsFinite(horizontalOffset);
    }

    /// <summary>
    /// The cladding extrusion axis picks the texture plane. For axis "Y" the texture runs along X
    /// in the XZ plane, and for axis "X" it runs along Y in the YZ plane. V runs along +Z in both
    /// cases. The horizontal offset moves the origin along the texture direction and the vertical
    /// offset moves it along Z.
    /// </summary>
    private static (Vector3d XDirection, Vector3d VDirection, Point3d Origin) MappingFrame(
        RhinoDoc doc,
        string axis,
        double horizontalOffsetInches,
        double verticalOffsetInches) {
        // If the factor is 1/12, a horizontal offset of 6 inches moves the origin by 0.5 along the
        // texture direction.
        var inchesToModel = CommonTrussNativeTexturePresentation.InchesToModelUnits(doc);
        var horizontalModel = horizontalOffsetInches * inchesToModel;
        var verticalModel = verticalOffsetInches * inchesToModel;
        // The axis is trimmed and upper-cased, so " y " selects the XZ frame; any other value
        // throws, and objects not yet reached in the loop stay unmapped.
        return axis.Trim().ToUpperInvariant() switch {
            "Y" => (
                Vector3d.XAxis,
                Vector3d.ZAxis,
                new Point3d(horizontalModel, 0, verticalModel)),
            "X" => (
                Vector3d.YAxis,
                Vector3d.ZAxis,
                new Point3d(0, horizontalModel, verticalModel)),
            _ => throw new InvalidOperationException(
                $"Unsupported gable-wall cladding extrusion axis '{axis}'.")
        };
    }

    /// <summary>
    /// The first value wins when it is not blank, a whitespace-only first value falls back to the
    /// second, and when both are missing or blank the result is empty.
    /// </summary>
    private static string FirstValue(string? first, string? second)
        => string.IsNullOrWhiteSpace(first) ? (second?.Trim() ?? string.Empty) : first.Trim();

    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName) {
        var layerName = string.IsNullOrWhiteSpace(configuredName)
            ? fallbackName
            : configuredName.Trim();
        // Lookup is by full path, so a plain name matches only a top-level layer of that name
        // before a new one is added.
        var existing = doc.Layers.FindByFullPath(layerName, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex) {
            return existing;
        }

        var index = doc.Layers.Add(new Layer { Name = layerName });
        // A negative index from Layers.Add means the layer was not created, so the failure is
        // reported instead of assigning an invalid layer.
        if (index < 0) {
            throw new InvalidOperationException(
                $"Rhino could not create the configured gable-wall cladding layer '{layerName}'.");
        }

        return index;
    }

    /// <summary>
    /// Both "YES" and "ON" count as enabled, in any case; null or any other text is false.
    /// </summary>
    private static bool IsYes(string value)
        => string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
}
