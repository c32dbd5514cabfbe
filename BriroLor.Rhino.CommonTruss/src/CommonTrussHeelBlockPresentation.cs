/*
 * Prepares Rhino object attributes for heel-blocking leaves and later gives those objects native
 * texture mappings inside a block definition. Prepare resolves the three layers and the lumber and
 * plate materials once per call. For each leaf it then picks a layer, a material mode and a
 * material index from the leaf kind, and writes the same metadata onto both the leaf geometry and
 * its attributes. ApplyNativeTextureMappings reads that metadata back from a definition's objects,
 * preferring the geometry copy, and picks a mapping from the kind and mode pair. Objects without
 * the heel-blocking type stamp get no mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Rhino-specific presentation for native heel blocking leaves.
/// </summary>
internal static class CommonTrussHeelBlockPresentation
{
    /// <summary>
    /// Written as the object type on every prepared leaf; the reader compares it
    /// case-insensitively.
    /// </summary>
    private const string ObjectType = "HEEL_BLOCKING";

    /// <summary>
    /// Every key below is stored twice, once on the geometry and once on the attributes, so a
    /// reader can recover the value from either copy.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";

    private const string KindKey = "talbelix_heel_block_kind";

    private const string GrainAngleKey = "talbelix_grain_angle_radians";

    private const string MaterialModeKey = "talbelix_heel_block_material_mode";

    private const string DetailKey = "talbelix_heel_block_detail";

    /// <summary>
    /// Returns one attributes object per leaf, in the same order, so callers can pair them by
    /// index. Each leaf's geometry also gains user strings here. An unknown leaf kind throws
    /// mid-loop, after layers and materials are ensured and earlier leaves are already stamped.
    /// </summary>
    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussHeelBlockRhinoLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);

        // When layers are off, frame, truss and plate leaves all share this default layer.
        var defaultLayer = CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        // Only "YES" or "ON", in any case, enables layers; null or any other text disables them.
        var layersEnabled = IsYes(settings.Layers.LayersOption);
        var frameLayer = layersEnabled
            ? EnsureFlatLayer(doc, settings.Layers.RoofFrame, "roof_frame")
            : defaultLayer;
        var trussLayer = layersEnabled
            ? EnsureFlatLayer(doc, settings.Layers.RoofTruss, "roof_truss")
            : defaultLayer;
        var mpcLayer = layersEnabled
            ? EnsureFlatLayer(doc, settings.Layers.RoofMpc, "roof_mpc")
            : defaultLayer;

        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        // Only when materials are enabled can the wood texture replace the solid lumber colour;
        // otherwise exactly one lumber material is prepared.
        var textured = materialsEnabled && IsWood(settings.Materials.LumberTexture);
        // An index of -1 stands for "no material" throughout the loop below.
        var lumberMaterial = textured
            ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                doc,
                CommonTrussRhinoPresentation.WoodLumberMaterialName,
                CommonTrussRhinoPresentation.LumberTextureFileName,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
            : -1;
        // The metal plate material is ensured whenever materials are on, even if no leaf is a
        // plate.
        var mpcMaterial = materialsEnabled
            ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                doc,
                CommonTrussMetalPlatePresentation.MetalPlateMaterialName,
                CommonTrussMetalPlatePresentation.MetalPlateTextureFileName,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
            : -1;
        // Example: materials "YES" and texture "NO" give textured false, so only the solid lumber
        // material takes the configured colour. With materials off, all three indices stay -1.
        var solidLumber = materialsEnabled && !textured
            ? EnsureSolidLumberMaterial(doc, settings.Materials.LumberColor)
            : -1;

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (var leaf in leaves)
        {
            // Plates always use the metal material whenever materials are enabled, regardless of
            // the lumber texture setting.
            var plate = string.Equals(leaf.LeafKind, "PANEL_PLATE", StringComparison.Ordinal);
            // Kinds are matched exactly and case-sensitively, so "simple_block" throws here.
            var layer = leaf.LeafKind switch
            {
                "SIMPLE_BLOCK" => frameLayer,
                "PANEL_MEMBER" => trussLayer,
                "PANEL_PLATE" => mpcLayer,
                _ => throw new InvalidOperationException(
                    $"Unsupported heel-block leaf kind '{leaf.LeafKind}'.")
            };

            // Textured lumber gets WireDensity -1, which hides isocurve wires in Rhino; plates and
            // untextured lumber get 1.
            var attr = new ObjectAttributes
            {
                Name = leaf.Name,
                LayerIndex = layer,
                WireDensity = textured && !plate ? -1 : 1
            };
            // Example: materials on with a wood texture gives "METAL" for a PANEL_PLATE and "WOOD"
            // for a PANEL_MEMBER. This string is what the mapping pass later keys on.
            var materialMode = !materialsEnabled
                ? "NONE"
                : plate
                    ? "METAL"
                    : textured
                        ? "WOOD"
                        : "SOLID";
            SetMetadata(leaf.Geometry, attr, leaf, materialMode);

            // Follows the same branches as the mode above, so each mode pairs with one index: NONE
            // with -1, METAL with the plate material, WOOD with the image lumber material and
            // SOLID with the solid one.
            var material = !materialsEnabled
                ? -1
                : plate
                    ? mpcMaterial
                    : textured
                        ? lumberMaterial
                        : solidLumber;
            // Material index -1 means materials are off, so the layer colour and material stay
            // in effect.
            if (material >= 0)
            {
                // Material-from-object plus colour-from-material lets the object show this
                // material and its colour instead of the layer's.
                attr.MaterialIndex = material;
                attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attr.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(attr);
        }

        return attributes;
    }

    /// <summary>
    /// A negative definition index, a missing or deleted definition, or a null object list ends the
    /// call silently.
    /// </summary>
    public static void ApplyNativeTextureMappings(RhinoDoc doc, int definitionIndex)
    {
        ArgumentNullException.ThrowIfNull(doc);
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

        foreach (var rhinoObject in objects)
        {
            // Only objects stamped as heel blocking take part; an unparseable or non-finite grain
            // angle makes the object be skipped, while a missing or blank angle reads as 0.0.
            if (rhinoObject?.Geometry is null
                || !TryReadMetadata(
                    rhinoObject.Geometry,
                    rhinoObject.Attributes,
                    out var kind,
                    out var mode,
                    out var grainAngle,
                    out _))
            {
                continue;
            }

            global::Rhino.Render.TextureMapping? mapping = null;
            // Kind and mode arrive upper-cased from TryReadMetadata, so stored values match here
            // regardless of case. SOLID and NONE modes, and mismatched pairs, get no mapping.
            if (string.Equals(mode, "WOOD", StringComparison.Ordinal)
                && kind.Equals("SIMPLE_BLOCK", StringComparison.Ordinal))
            {
                // Simple blocks use the "Y" option with a zero angle and a false flag. Panel
                // members instead pass "YZ", their stored grain angle and true.
                mapping = CommonTrussNativeTexturePresentation.CreateLumberMapping(
                    doc, rhinoObject.Geometry, "Y", 0.0, false);
            }
            else if (string.Equals(mode, "WOOD", StringComparison.Ordinal)
                     && kind.Equals("PANEL_MEMBER", StringComparison.Ordinal))
            {
                mapping = CommonTrussNativeTexturePresentation.CreateLumberMapping(
                    doc, rhinoObject.Geometry, "YZ", grainAngle, true);
            }
            else if (string.Equals(mode, "METAL", StringComparison.Ordinal)
                     && kind.Equals("PANEL_PLATE", StringComparison.Ordinal))
            {
                // Plates get a planar mapping spanning the Y and Z axes, sized by the metal plate
                // texture's width and height in inches.
                mapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                    doc,
                    Vector3d.YAxis,
                    Vector3d.ZAxis,
                    CommonTrussMetalPlatePresentation.MetalPlateTextureWidthInches,
                    CommonTrussMetalPlatePresentation.MetalPlateTextureHeightInches,
                    null);
            }

            if (mapping is not null)
            {
                CommonTrussNativeTexturePresentation.ApplyMapping(
                    doc,
                    rhinoObject,
                    CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                    mapping);
            }
        }
    }

    /// <summary>
    /// The identical values on geometry and attributes let TryReadMetadata fall back to the
    /// attributes when the geometry copy is blank.
    /// </summary>
    private static void SetMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        CommonTrussHeelBlockRhinoLeaf leaf,
        string materialMode)
    {
        // The "R" format with the invariant culture makes the text parse back to the same double,
        // e.g. 0.5235987755982988, whatever the machine's locale.
        var angleText = leaf.GrainAngleRadians.ToString("R", CultureInfo.InvariantCulture);
        geometry.SetUserString(ObjectTypeKey, ObjectType);
        geometry.SetUserString(KindKey, leaf.LeafKind);
        geometry.SetUserString(MaterialModeKey, materialMode);
        geometry.SetUserString(GrainAngleKey, angleText);
        geometry.SetUserString(DetailKey, leaf.DetailName);

        attributes.SetUserString(ObjectTypeKey, ObjectType);
        attributes.SetUserString(KindKey, leaf.LeafKind);
        attributes.SetUserString(MaterialModeKey, materialMode);
        attributes.SetUserString(GrainAngleKey, angleText);
        attributes.SetUserString(DetailKey, leaf.DetailName);
    }

    /// <summary>
    /// Returns false unless the type matches. Kind and mode come back upper-cased, detail as
    /// trimmed text. A blank angle returns true with grainAngle 0.0.
    /// </summary>
    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string kind,
        out string mode,
        out double grainAngle,
        out string detail)
    {
        kind = string.Empty;
        mode = string.Empty;
        grainAngle = 0.0;
        detail = string.Empty;

        var type = FirstValue(
            geometry.GetUserString(ObjectTypeKey),
            attributes.GetUserString(ObjectTypeKey));
        if (!string.Equals(type, ObjectType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        kind = FirstValue(geometry.GetUserString(KindKey), attributes.GetUserString(KindKey))
            .ToUpperInvariant();
        mode = FirstValue(
                geometry.GetUserString(MaterialModeKey),
                attributes.GetUserString(MaterialModeKey))
            .ToUpperInvariant();
        detail = FirstValue(geometry.GetUserString(DetailKey), attributes.GetUserString(DetailKey));
        var angleText = FirstValue(
            geometry.GetUserString(GrainAngleKey),
            attributes.GetUserString(GrainAngleKey));
        if (angleText.Length == 0)
        {
            return true;
        }

        // Text such as "abc", "NaN" or a value that parses to infinity fails this check, so the
        // object is skipped.
        return double.TryParse(
                angleText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out grainAngle)
            && double.IsFinite(grainAngle);
    }

    /// <summary>
    /// Reuses any non-deleted material with the solid lumber name, and an existing one keeps
    /// whatever diffuse colour it already has. Only a new material takes the configured colour.
    /// </summary>
    private static int EnsureSolidLumberMaterial(RhinoDoc doc, RgbColor color)
    {
        var material = new Material
        {
            Name = CommonTrussRhinoPresentation.SolidLumberMaterialName,
            DiffuseColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B)
        };
        var existing = doc.Materials.Find(material.Name, true);
        if (existing >= 0)
        {
            return existing;
        }

        var index = doc.Materials.Add(material);
        return index >= 0
            ? index
            : throw new InvalidOperationException(
                $"Rhino could not create material '{material.Name}'.");
    }

    private static int EnsureFlatLayer(RhinoDoc doc, string configured, string fallback)
    {
        // Blank or null settings fall back to the fixed name; otherwise surrounding spaces are
        // trimmed, e.g. "  Frame " becomes "Frame".
        var name = string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim();
        // The name is looked up as a full path. A miss returns the unset index and creates a new
        // layer with that name.
        var existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        var index = doc.Layers.Add(new Layer { Name = name });
        return index >= 0
            ? index
            : throw new InvalidOperationException(
                $"Rhino could not create configured layer '{name}'.");
    }

    /// <summary>
    /// The first value wins whenever it has non-space text. Example: ("  ", " WOOD ") gives "WOOD",
    /// and (null, null) gives the empty string.
    /// </summary>
    private static string FirstValue(string? first, string? second)
        => !string.IsNullOrWhiteSpace(first) ? first.Trim() : (second?.Trim() ?? string.Empty);

    private static bool IsYes(string? value)
        => string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts "YES" as well as "WOOD", in any case, as a request for the wood texture.
    /// </summary>
    private static bool IsWood(string? value)
        => string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "WOOD", StringComparison.OrdinalIgnoreCase);
}
