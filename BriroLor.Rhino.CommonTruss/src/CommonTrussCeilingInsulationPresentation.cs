/*
 * Builds Rhino object attributes for ceiling-insulation leaves, and later applies box texture
 * mappings to those objects inside an instance definition. Prepare places every leaf on one layer
 * and writes the same metadata keys onto both the leaf geometry and its attributes. When materials
 * are on, it resolves each material id to a document material index just once per call.
 * ApplyNativeTextureMappings reads that metadata back from the definition's objects, preferring
 * the geometry's value over the attributes', and maps only objects tagged as ceiling insulation
 * with materials enabled. A material id is either a custom id handled by the custom-material
 * presentation or one of five built-in codes whose image and texture size come from Asset.
 */
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;
using System.Drawing;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussCeilingInsulationPresentation
{
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialIdKey = "talbelix_insulation_material_id";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    private const string InsulationTypeKey = "talbelix_insulation_type";
    private const string BayRoleKey = "talbelix_insulation_bay_role";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussCeilingInsulationRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);
        if (leaves.Count == 0)
        {
            return Array.Empty<ObjectAttributes>();
        }

        // A layers option of YES or ON puts all leaves on the named flat layer; any other value
        // uses the document's default layer.
        var layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofInsul, "roof_insul")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        // Case-insensitive cache, so "pfg" and "PFG" share one material index and each distinct id
        // is ensured only once per call.
        var materialIndexByMaterialId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (var leaf in leaves)
        {
            var spec = leaf.Spec;
            // A wire density of -1 turns off isocurve display for these objects.
            var attr = new ObjectAttributes
            {
                Name = spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            // Metadata is written even when materials are off, with the enabled flag set to NO, so
            // ApplyNativeTextureMappings later skips those objects.
            SetMetadata(leaf.Geometry, attr, spec, materialsEnabled);
            if (materialsEnabled)
            {
                if (!materialIndexByMaterialId.TryGetValue(spec.MaterialId, out var materialIndex))
                {
                    // Custom ids are resolved through the custom library with a pink fallback
                    // colour, and every other id goes through Asset, which throws on an unknown
                    // code.
                    materialIndex = CommonTrussCustomMaterialPresentation.IsCustomId(spec.MaterialId)
                        ? CommonTrussCustomMaterialPresentation.EnsureMaterial(doc, customMaterials, spec.MaterialId, "talbelix_roof_insul", Color.FromArgb(255, 192, 203), mappingChannel: CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                        : CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                            doc,
                            Asset(spec.MaterialId).MaterialName,
                            Asset(spec.MaterialId).FileName,
                            mappingChannel: CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                    materialIndexByMaterialId.Add(spec.MaterialId, materialIndex);
                }
                attr.MaterialIndex = materialIndex;
                // The object takes both its material and its display colour from the assigned
                // material.
                attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attr.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
            attributes.Add(attr);
        }

        return attributes;
    }

    /// <summary>
    /// Applies native box texture mappings to the insulation objects of an instance definition.
    /// </summary>
    public static void ApplyNativeTextureMappings(RhinoDoc doc, int definitionIndex, CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        // A negative index means there is no definition to process, so nothing is changed.
        if (definitionIndex < 0)
        {
            return;
        }

        var definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted)
        {
            return;
        }

        var definitionObjects = definition.GetObjects();
        if (definitionObjects is null)
        {
            return;
        }

        foreach (var definitionObject in definitionObjects)
        {
            // Null objects, objects without geometry and objects lacking the insulation tag, the
            // enabled flag or a material id are all skipped.
            if (definitionObject?.Geometry is null || !TryReadMetadata(definitionObject.Geometry, definitionObject.Attributes, out var materialId))
            {
                continue;
            }

            var resolved = CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                ? CommonTrussCustomMaterialPresentation.Resolve(customMaterials, materialId, "talbelix_roof_insul", Color.FromArgb(255, 192, 203))
                : null;
            // A custom material that resolves to something other than a texture gets no mapping.
            if (resolved is { IsTexture: false })
            {
                continue;
            }
            // Built-in ids take their sizes from Asset; custom textures supply their own file path
            // and U/V sizes.
            var asset = resolved is null
                ? Asset(materialId)
                : new InsulationAsset(
                    CommonTrussCustomMaterialPresentation.MaterialName(resolved.EffectiveId),
                    resolved.TexturePath,
                    resolved.UInches,
                    resolved.VInches);
            // The box is aligned to world X and Y, and the W size reuses V; for PFG that is U 48,
            // V 36 and W 36 inches.
            var mapping = CommonTrussNativeTexturePresentation.CreateBoxMapping(
                doc,
                definitionObject.Geometry,
                Vector3d.XAxis,
                Vector3d.YAxis,
                uInches: asset.UInches,
                vInches: asset.VInches,
                wInches: asset.VInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(doc, definitionObject, channel: CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
        }
    }

    private static void SetMetadata(GeometryBase geometry, ObjectAttributes attributes, CommonTrussCeilingInsulationSolidSpec spec, bool materialsEnabled)
    {
        // The same values go on both the geometry and the attributes, so TryReadMetadata finds
        // them whichever copy survives.
        geometry.SetUserString(ObjectTypeKey, "CEILING_INSULATION");
        geometry.SetUserString(MaterialIdKey, spec.MaterialId);
        geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        geometry.SetUserString(InsulationTypeKey, spec.InsulationType);
        geometry.SetUserString(BayRoleKey, spec.BayRole);
        attributes.SetUserString(ObjectTypeKey, "CEILING_INSULATION");
        attributes.SetUserString(MaterialIdKey, spec.MaterialId);
        attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        attributes.SetUserString(InsulationTypeKey, spec.InsulationType);
        attributes.SetUserString(BayRoleKey, spec.BayRole);
    }

    private static bool TryReadMetadata(GeometryBase geometry, ObjectAttributes attributes, out string materialId)
    {
        materialId = string.Empty;
        // The geometry's value wins unless it is blank, in which case the attributes' value is
        // used.
        var objectType = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey));
        var materialEnabled = FirstValue(geometry.GetUserString(MaterialEnabledKey), attributes.GetUserString(MaterialEnabledKey));
        if (!string.Equals(objectType, "CEILING_INSULATION", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(materialEnabled, "YES", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        materialId = FirstValue(geometry.GetUserString(MaterialIdKey), attributes.GetUserString(MaterialIdKey));
        // An object that is tagged and enabled still fails if its material id is empty.
        return materialId.Length > 0;
    }

    /// <summary>
    /// Codes are trimmed and upper-cased first, so " pfg " matches PFG. UInches and VInches are the
    /// texture sizes later passed to the box mapping.
    /// </summary>
    private static InsulationAsset Asset(string materialId) => materialId.Trim().ToUpperInvariant() switch
    {
        "PFG" => new InsulationAsset("talbelix_insul_pfg", "PINK_FIBERGLASS.jpg", UInches: 48.0, VInches: 36.0),
        "YFG" => new InsulationAsset("talbelix_insul_yfg", "YELLOW_FIBERGLASS.jpg", UInches: 48.0, VInches: 36.0),
        "BFG" => new InsulationAsset("talbelix_insul_bfg", "BLOWN_FIBERGLASS.jpg", UInches: 22.5, VInches: 22.5),
        "RKW" => new InsulationAsset("talbelix_insul_rkw", "ROCKWOOL.jpg", UInches: 22.5, VInches: 22.5),
        "CLL" => new InsulationAsset("talbelix_insul_cll", "CELLULOSE.jpg", UInches: 22.5, VInches: 45.0),
        _ => throw new InvalidOperationException($"Unsupported Common/Fink ceiling-insulation material '{materialId}'.")
    };

    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        // A blank configured name falls back to the supplied default, and names are trimmed before
        // lookup.
        var name = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        // An existing layer at that full path is reused; otherwise a new layer is created without
        // a parent.
        var existingIndex = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existingIndex != RhinoMath.UnsetIntIndex)
        {
            return existingIndex;
        }

        var layer = new Layer { Name = name };
        var createdIndex = doc.Layers.Add(layer);
        // A negative index from Add means Rhino rejected the layer.
        if (createdIndex < 0)
        {
            throw new InvalidOperationException($"Rhino could not create configured ceiling-insulation layer '{name}'.");
        }
        return createdIndex;
    }

    /// <summary>
    /// FirstValue("  ", " YES ") returns "YES", and if both values are null it returns an empty
    /// string.
    /// </summary>
    private static string FirstValue(string? first, string? second) => string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();

    /// <summary>
    /// Accepts YES or ON in any case, and null counts as not yes.
    /// </summary>
    private static bool IsYes(string? value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the document material name, the image file and the texture U/V sizes in inches for one
    /// built-in insulation code.
    /// </summary>
    private sealed record InsulationAsset(string MaterialName, string FileName, double UInches, double VInches);
}
