using System.Globalization;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Layer and cladding material for the main roof-cladding sheets and the ridge cap, and the
/// texture mappings laid on them once they sit in the block definition. The asset table and the
/// material names are the Roof Return cladding's, so both share the document materials.
/// </summary>
internal static class CommonTrussRoofCladdingPresentation
{
    private const string MaterialPrefix = "talbelix_roof_cladding";
    private const string CladdingRole = "ROOF_CLADDING";
    private const string RidgeCapRole = "RIDGE_CAP";
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string RoleKey = "talbelix_roof_cladding_role";
    private const string SideKey = "talbelix_roof_side";
    private const string MaterialIdKey = "talbelix_material_id";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    private const string NormalXKey = "talbelix_roof_normal_x";
    private const string NormalZKey = "talbelix_roof_normal_z";

    /// <summary>
    /// Returns one attribute set per leaf, in leaf order, all on the roof cladding layer. The
    /// ridge cap shares the cladding material.
    /// </summary>
    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussRoofCladdingRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);

        int layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofClad, "roof_clad")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        bool materialsEnabled = IsYes(settings.Materials.MaterialsOption);

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussRoofCladdingRhinoLeaf leaf in leaves)
        {
            var attribute = new ObjectAttributes
            {
                Name = leaf.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            // The builder tagged the geometry; the attributes get the same keys plus the enabled
            // flag, so the mapping pass skips pieces placed while materials were off.
            attribute.SetUserString(ObjectTypeKey, leaf.Role);
            attribute.SetUserString(RoleKey, leaf.Role);
            attribute.SetUserString(SideKey, leaf.Side);
            attribute.SetUserString(MaterialIdKey, leaf.MaterialId);
            attribute.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
            // The ridge cap has no single outward normal and writes none.
            if (leaf.OutwardNormal is { } normal)
            {
                attribute.SetUserString(NormalXKey, normal.X.ToString("R", CultureInfo.InvariantCulture));
                attribute.SetUserString(NormalZKey, normal.Z.ToString("R", CultureInfo.InvariantCulture));
            }

            if (materialsEnabled)
            {
                if (CommonTrussCustomMaterialPresentation.IsCustomId(leaf.MaterialId))
                {
                    attribute.MaterialIndex = CommonTrussCustomMaterialPresentation.EnsureMaterial(
                        doc,
                        customMaterials,
                        leaf.MaterialId,
                        MaterialPrefix,
                        System.Drawing.Color.FromArgb(204, 204, 204),
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                else
                {
                    // Throws for an unknown id before any material is made for this piece.
                    string fileName = CommonTrussRoofReturnCladdingPresentation.Asset(leaf.MaterialId).FileName;
                    attribute.MaterialIndex = CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                        doc,
                        CommonTrussRoofReturnCladdingPresentation.MaterialName(leaf.MaterialId),
                        fileName,
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                attribute.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attribute.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(attribute);
        }

        return attributes;
    }

    /// <summary>
    /// Maps every textured cladding sheet and ridge cap of the definition. Returns true when at
    /// least one object got a mapping; a negative, deleted or empty definition returns false.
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
        foreach (RhinoObject? item in objects)
        {
            if (item?.Geometry is null
                || !TryReadMetadata(
                    item.Geometry,
                    item.Attributes,
                    out string role,
                    out string side,
                    out string materialId,
                    out Vector3d normal))
            {
                continue;
            }

            CommonTrussCustomMaterialPresentation.Resolved? custom =
                CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                    ? CommonTrussCustomMaterialPresentation.Resolve(
                        customMaterials,
                        materialId,
                        MaterialPrefix,
                        System.Drawing.Color.FromArgb(204, 204, 204))
                    : null;
            // A custom flat colour has no texture to map.
            if (custom is { IsTexture: false })
            {
                continue;
            }

            (string fileName, double uInches, double vInches) = custom is null
                ? CommonTrussRoofReturnCladdingPresentation.Asset(materialId)
                : new CommonTrussRoofReturnCladdingPresentation.RoofCladdingAsset(custom.TexturePath!, custom.UInches, custom.VInches);
            RoofCladdingNativeMappingSpec spec = MappingSpec(role, side, normal, fileName, uInches, vInches, item);
            TextureMapping mapping = spec.Kind == RidgeCapRole
                ? CommonTrussNativeTexturePresentation.CreateBoxMapping(
                    doc,
                    item.Geometry,
                    spec.UAxis,
                    spec.VAxis,
                    spec.SourceUInches,
                    spec.SourceVInches,
                    spec.SourceVInches)
                : CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                    doc,
                    spec.UAxis,
                    spec.VAxis,
                    spec.SourceUInches,
                    spec.SourceVInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(
                doc,
                item,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                mapping);
            appliedAny = true;
        }

        return appliedAny;
    }

    /// <summary>
    /// A sheet is mapped on its roof plane: U runs along the slope (the normal turned 90 degrees
    /// in XZ, direction set by side, as for the sheathing) and W is the outward normal. The ridge
    /// cap is box-mapped with U along the ridge (Y) and W up (Z). In both, V = W × U, so the image
    /// reads unmirrored from outside on either side of the roof.
    /// </summary>
    private static RoofCladdingNativeMappingSpec MappingSpec(
        string role,
        string side,
        Vector3d normal,
        string fileName,
        double uInches,
        double vInches,
        RhinoObject item)
    {
        if (role == RidgeCapRole)
        {
            return new RoofCladdingNativeMappingSpec(
                fileName, uInches, vInches, role, Vector3d.YAxis, Vector3d.CrossProduct(Vector3d.ZAxis, Vector3d.YAxis), Vector3d.ZAxis);
        }

        if (!normal.Unitize())
        {
            throw new InvalidOperationException($"Invalid roof-cladding normal for '{item.Attributes.Name}'.");
        }

        // E.g. normal (-0.6, 0, 0.8) on LEFT gives the slope axis (0.8, 0, 0.6).
        Vector3d slope = side.ToUpperInvariant() switch
        {
            "LEFT" => new Vector3d(normal.Z, 0.0, -normal.X),
            "RIGHT" => new Vector3d(-normal.Z, 0.0, normal.X),
            _ => throw new InvalidOperationException("Roof cladding side must be LEFT or RIGHT.")
        };
        return new RoofCladdingNativeMappingSpec(
            fileName, uInches, vInches, role, slope, Vector3d.CrossProduct(normal, slope), normal);
    }

    /// <summary>
    /// Geometry values win over attribute values. False unless the object is a cladding sheet or
    /// the ridge cap placed with materials on, with an id; a sheet also needs a side and a finite
    /// normal.
    /// </summary>
    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string role,
        out string side,
        out string materialId,
        out Vector3d normal)
    {
        side = string.Empty;
        normal = Vector3d.Zero;
        role = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey))
            .ToUpperInvariant();
        materialId = FirstValue(geometry.GetUserString(MaterialIdKey), attributes.GetUserString(MaterialIdKey));
        string enabled = FirstValue(geometry.GetUserString(MaterialEnabledKey), attributes.GetUserString(MaterialEnabledKey));
        if ((role != CladdingRole && role != RidgeCapRole)
            || !string.Equals(enabled, "YES", StringComparison.OrdinalIgnoreCase)
            || materialId.Length == 0)
        {
            return false;
        }

        if (role == RidgeCapRole)
        {
            return true;
        }

        side = FirstValue(geometry.GetUserString(SideKey), attributes.GetUserString(SideKey));
        if (side.Length == 0
            || !TryDouble(FirstValue(geometry.GetUserString(NormalXKey), attributes.GetUserString(NormalXKey)), out double x)
            || !TryDouble(FirstValue(geometry.GetUserString(NormalZKey), attributes.GetUserString(NormalZKey)), out double z))
        {
            return false;
        }

        normal = new Vector3d(x, 0.0, z);
        return true;
    }

    private static bool TryDouble(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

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
            throw new InvalidOperationException($"Rhino could not create the configured roof-cladding layer '{name}'.");
        }
        return index;
    }

    private static string FirstValue(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();

    private static bool IsYes(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
}
