/*
 * Gives roof-return cladding objects their Rhino layer, material and metadata, and later gives
 * them planar texture mappings. Prepare builds one attribute set per leaf and stores the material
 * id, the enable flag and the slope and transverse axes as user strings.
 * ApplyNativeTextureMappings runs on the objects of an instance definition and reads those strings
 * back through TryReadMetadata, trying the geometry before the attributes. The key names and
 * number format used when writing must therefore match the ones used when reading, or objects are
 * silently skipped.
 */
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofReturnCladdingPresentation
{
    private const string MaterialPrefix = "talbelix_roof_cladding";
    /// <summary>
    /// Written by Prepare and read back by TryReadMetadata; changing either key on one side only
    /// makes every object fail the metadata check.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialEnabledKey = "talbelix_material_enabled";

    /// <summary>
    /// Returns attribute sets in the same order as the leaves; the layer and the materials switch
    /// are resolved once and shared by all of them.
    /// </summary>
    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussRoofReturnCladdingRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);

        // YES or ON puts every leaf on the configured layer, which is reused if it exists and
        // created if it does not; any other value uses the default layer.
        int layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofClad, "roof_clad")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        bool materials = IsYes(settings.Materials.MaterialsOption);

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussRoofReturnCladdingRhinoLeaf leaf in leaves)
        {
            var attribute = new ObjectAttributes
            {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            attribute.SetUserString(ObjectTypeKey, "ROOF_RETURN_CLADDING");
            // Objects marked NO are skipped later by TryReadMetadata, so they never receive a
            // texture mapping.
            attribute.SetUserString(MaterialEnabledKey, materials ? "YES" : "NO");
            attribute.SetUserString(
                "talbelix_return_kind",
                leaf.Spec.Kind);
            attribute.SetUserString("talbelix_return_side", leaf.Spec.Side);
            attribute.SetUserString("talbelix_return_location", leaf.Spec.Location);
            attribute.SetUserString(
                "talbelix_material_id",
                leaf.Spec.MaterialId);
            // Each axis is stored as three separate round-trip strings, under the keys prefix_x,
            // prefix_y and prefix_z.
            SetVector(
                attribute,
                "talbelix_slope_axis",
                leaf.Spec.SlopeAxis);
            SetVector(
                attribute,
                "talbelix_transverse_axis",
                leaf.Spec.TransverseAxis);

            if (materials)
            {
                // Custom ids go through the custom library with a grey fallback colour; any other
                // id must appear in the built-in table, because Asset throws for unknown ids and
                // stops the whole Prepare call.
                if (CommonTrussCustomMaterialPresentation.IsCustomId(leaf.Spec.MaterialId))
                {
                    attribute.MaterialIndex = CommonTrussCustomMaterialPresentation.EnsureMaterial(
                        doc,
                        customMaterials,
                        leaf.Spec.MaterialId,
                        MaterialPrefix,
                        System.Drawing.Color.FromArgb(204, 204, 204),
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                else
                {
                    RoofCladdingAsset asset = Asset(leaf.Spec.MaterialId);
                    attribute.MaterialIndex = CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                        doc,
                        MaterialName(leaf.Spec.MaterialId),
                        asset.FileName,
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                // The object takes its material from its own attributes and its display colour
                // from that material, not from the layer.
                attribute.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attribute.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(attribute);
        }

        return attributes;
    }

    /// <summary>
    /// Returns false for a negative index, a missing or deleted definition or no object list.
    /// Otherwise it returns true only if at least one object was given a mapping. Objects without
    /// valid metadata are passed over, but unusable axes throw.
    /// </summary>
    public static bool ApplyNativeTextureMappings(
        RhinoDoc doc,
        int definitionIndex,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        if (definitionIndex < 0)
        {
            return false;
        }

        InstanceDefinition? definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted)
        {
            return false;
        }

        RhinoObject[]? objects = definition.GetObjects();
        if (objects is null)
        {
            return false;
        }

        bool appliedAny = false;
        foreach (RhinoObject runtimeObject in objects)
        {
            if (runtimeObject?.Geometry is null
                || !TryReadMetadata(
                    runtimeObject.Geometry,
                    runtimeObject.Attributes,
                    out string materialId,
                    out Vector3d slope,
                    out Vector3d transverse))
            {
                continue;
            }

            // Unitize normalizes the axes in place, so the mapping scale comes only from the
            // asset's inch sizes and not from the stored vector lengths.
            if (!slope.Unitize() || !transverse.Unitize())
            {
                throw new InvalidOperationException(
                    $"Invalid Roof Return cladding mapping axes for '{runtimeObject.Attributes.Name}'.");
            }

            CommonTrussCustomMaterialPresentation.Resolved? resolvedCustom =
                CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                    ? CommonTrussCustomMaterialPresentation.Resolve(
                        customMaterials,
                        materialId,
                        MaterialPrefix,
                        System.Drawing.Color.FromArgb(204, 204, 204))
                    : null;
            // A custom material without a texture has nothing to map, so the object keeps its
            // material and gets no mapping.
            if (resolvedCustom is not null && !resolvedCustom.IsTexture)
            {
                continue;
            }

            // The tile size in inches comes either from the built-in table or from the resolved
            // custom texture, so both kinds of material map the same way.
            RoofCladdingAsset asset = resolvedCustom is null
                ? Asset(materialId)
                : new RoofCladdingAsset(
                    resolvedCustom.TexturePath,
                    resolvedCustom.UInches,
                    resolvedCustom.VInches);
            // The plane holds U along the slope and V along the transverse axis, so shingle rows
            // run across the slope at their real size.
            TextureMapping mapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                doc,
                uAxis: slope,
                vAxis: transverse,
                uInches: asset.UInches,
                vInches: asset.VInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(
                doc,
                runtimeObject,
                channel: CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                mapping: mapping);
            appliedAny = true;
        }

        return appliedAny;
    }

    /// <summary>
    /// The outputs are reset first so every false return leaves them empty or zero. The object type
    /// must be ROOF_RETURN_CLADDING and the enable flag YES, in any letter case. After that it
    /// needs a material id that is not blank and two readable, non-zero axes.
    /// </summary>
    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string materialId,
        out Vector3d slope,
        out Vector3d transverse)
    {
        materialId = string.Empty;
        slope = Vector3d.Zero;
        transverse = Vector3d.Zero;
        string objectType = FirstValue(
            geometry.GetUserString(ObjectTypeKey),
            attributes.GetUserString(ObjectTypeKey));
        string materialEnabled = FirstValue(
            geometry.GetUserString(MaterialEnabledKey),
            attributes.GetUserString(MaterialEnabledKey));
        if (!string.Equals(
                objectType,
                "ROOF_RETURN_CLADDING",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                materialEnabled,
                "YES",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        materialId = FirstValue(
            geometry.GetUserString("talbelix_material_id"),
            attributes.GetUserString("talbelix_material_id"));
        return materialId.Length > 0
            && TryVector(geometry, attributes, "talbelix_slope_axis", out slope)
            && TryVector(
                geometry,
                attributes,
                "talbelix_transverse_axis",
                out transverse);
    }

    /// <summary>
    /// Each component is looked up on its own, geometry first and then attributes, so one vector
    /// can mix the two sources. Example: a slope_axis_x key on the geometry and slope_axis_y and
    /// slope_axis_z keys on the attributes still give a vector.
    /// </summary>
    private static bool TryVector(
        GeometryBase geometry,
        ObjectAttributes attributes,
        string prefix,
        out Vector3d vector)
    {
        vector = Vector3d.Zero;
        if (!TryDouble(
                FirstValue(
                    geometry.GetUserString($"{prefix}_x"),
                    attributes.GetUserString($"{prefix}_x")),
                out double x)
            || !TryDouble(
                FirstValue(
                    geometry.GetUserString($"{prefix}_y"),
                    attributes.GetUserString($"{prefix}_y")),
                out double y)
            || !TryDouble(
                FirstValue(
                    geometry.GetUserString($"{prefix}_z"),
                    attributes.GetUserString($"{prefix}_z")),
                out double z))
        {
            return false;
        }

        vector = new Vector3d(x, y, z);
        // A vector no longer than the zero tolerance is rejected here, so callers never have to
        // unitize a zero vector.
        return vector.IsValid && vector.Length > RhinoMath.ZeroTolerance;
    }

    private static void SetVector(
        ObjectAttributes attributes,
        string prefix,
        CommonTrussRoofReturnVector3 vector)
    {
        // The round-trip "R" format with the invariant culture writes a value that TryDouble
        // parses back to the same double, with "." as the decimal separator in any locale.
        attributes.SetUserString(
            $"{prefix}_x",
            vector.X.ToString(
                "R",
                CultureInfo.InvariantCulture));
        attributes.SetUserString(
            $"{prefix}_y",
            vector.Y.ToString(
                "R",
                CultureInfo.InvariantCulture));
        attributes.SetUserString(
            $"{prefix}_z",
            vector.Z.ToString(
                "R",
                CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Blank text fails to parse, and NaN and infinities are rejected after parsing, so only finite
    /// numbers reach a vector.
    /// </summary>
    private static bool TryDouble(string text, out double value)
    {
        return double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               && double.IsFinite(value);
    }

    /// <summary>
    /// The id is trimmed and upper-cased before the lookup, so " db " matches DB. Each entry gives
    /// an image file and the tile size in inches along U, then V. Any other id throws.
    /// </summary>
    internal static RoofCladdingAsset Asset(string id)
    {
        return id.Trim().ToUpperInvariant() switch
        {
            "DB" => new RoofCladdingAsset("Cambridge_Dual_Black.jpg", 55.200, 35.372),
            "WW" => new RoofCladdingAsset("Cambridge_Weatherwood.jpg", 55.200, 35.372),
            "DW" => new RoofCladdingAsset("Cambridge_Driftwood.jpg", 55.200, 35.372),
            "EC" => new RoofCladdingAsset("Cambridge_Earthtone_Cedar.jpg", 55.200, 35.372),
            "HS" => new RoofCladdingAsset("Cambridge_Harvard_Slate.jpg", 55.200, 35.372),
            "AR" => new RoofCladdingAsset("Cambridge_Aged_Redwood.jpg", 55.200, 35.372),
            "DG" => new RoofCladdingAsset("Cambridge_Dual_Grey.jpg", 55.200, 35.372),
            "DR" => new RoofCladdingAsset("Cambridge_Dual_Brown.jpg", 55.200, 35.372),
            "CG" => new RoofCladdingAsset("Cambridge_Charcoal_Grey.jpg", 55.200, 35.372),
            "FABRAL_5V_AB" => new RoofCladdingAsset("Fabral_5V_Antique_Bronze.jpg", 24.000, 24.000),
            "FABRAL_5V_BR" => new RoofCladdingAsset("Fabral_5V_Brick_Red.jpg", 24.000, 24.000),
            "FABRAL_5V_EG" => new RoofCladdingAsset("Fabral_5V_Evergreen.jpg", 24.000, 24.000),
            "WOOD_SHINGLES" => new RoofCladdingAsset("CEDAR_SHINGLES.jpg", 55.000, 55.000),
            _ => throw new InvalidOperationException(
                $"Unsupported Common/Fink roof-cladding material '{id}'."),
        };
    }

    /// <summary>
    /// Example: " DB " becomes talbelix_roof_cladding_db. The text is written out here, not built
    /// from MaterialPrefix.
    /// </summary>
    internal static string MaterialName(string materialId)
    {
        return $"talbelix_roof_cladding_{materialId.Trim().ToLowerInvariant()}";
    }

    /// <summary>
    /// A blank configured name falls back to the given name. An existing layer found by full path
    /// is reused; otherwise a new layer is added, and a negative index from Rhino throws.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc document, string configuredName, string fallbackName)
    {
        string layerName = string.IsNullOrWhiteSpace(configuredName)
            ? fallbackName
            : configuredName.Trim();
        int existing = document.Layers.FindByFullPath(layerName, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        var layer = new Layer { Name = layerName };
        int index = document.Layers.Add(layer);
        if (index < 0)
        {
            throw new InvalidOperationException(
                $"Rhino could not create configured Roof Return cladding layer '{layerName}'.");
        }

        return index;
    }

    /// <summary>
    /// The first value wins unless it is null or whitespace; the result is trimmed and is empty
    /// when both are missing. Example: "  " and " YES " give "YES".
    /// </summary>
    private static string FirstValue(string? first, string? second)
    {
        return string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
    }

    /// <summary>
    /// Accepts YES or ON in any letter case; null and every other value count as off.
    /// </summary>
    private static bool IsYes(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Image file name, plus the tile width along the slope (U) and the height across it (V), both
    /// in inches.
    /// </summary>
    internal sealed record RoofCladdingAsset(
        string FileName,
        double UInches,
        double VInches);
}
