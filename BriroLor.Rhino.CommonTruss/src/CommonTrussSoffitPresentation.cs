/*
 * Sets up Rhino presentation for soffit and finish-fascia leaves, and later gives textured members
 * a box texture mapping. Prepare picks a layer, either a configured flat layer or the default.
 * When materials are on, it gives each leaf a custom-library material or one of two shared white
 * materials, and it writes kind, material and flag user strings into one attributes object per
 * leaf. ApplyNativeTextureMappings later walks an instance definition's members and reads those
 * strings back, taking the geometry's value first and the attributes' value second. It maps only
 * members whose custom material resolves to a texture. The mapping axes come from the extrusion
 * string that CommonTrussSoffitRhinoGeometry writes on the geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussSoffitPresentation
{
    /// <summary>
    /// These keys are shared by the writer, Prepare, and the reader, TryReadMetadata, so renaming
    /// one side breaks the round trip.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialIdKey = "talbelix_material_id";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    /// <summary>
    /// This key is read only from the geometry; Prepare never writes it to the attributes.
    /// </summary>
    private const string ExtrusionKey = "talbelix_extrusion_inches";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussSoffitRhinoLeaf> leaves,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);

        // The layers option accepts YES or ON; otherwise every leaf goes to the presentation
        // default layer.
        int layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofSoffit, "roof_soffit")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        bool materialEnabled = IsYes(settings.Materials.MaterialsOption);
        // Both white materials are created or refreshed on every call with materials on, even if
        // no leaf uses them. The -1 values are never assigned, because MaterialIndex is set only
        // inside the materials-enabled branch.
        int fasciaMaterial = materialEnabled ? EnsureWhiteMaterial(doc, "talbelix_fascia_white") : -1;
        int soffitMaterial = materialEnabled ? EnsureWhiteMaterial(doc, "talbelix_soffit_white") : -1;

        // The list has one attributes object per leaf in the same order, so callers can pair them
        // by index.
        List<ObjectAttributes> attributes = new(leaves.Count);
        foreach (CommonTrussSoffitRhinoLeaf leaf in leaves)
        {
            // A WireDensity of -1 shows only boundary wires in wireframe display.
            ObjectAttributes leafAttributes = new()
            {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            leafAttributes.SetUserString(ObjectTypeKey, leaf.Spec.Kind);
            leafAttributes.SetUserString(MaterialIdKey, leaf.Spec.MaterialId);
            // The YES/NO flag lets TryReadMetadata skip objects that were placed while materials
            // were off.
            leafAttributes.SetUserString(MaterialEnabledKey, materialEnabled ? "YES" : "NO");
            leafAttributes.SetUserString("talbelix_side", leaf.Spec.Side);
            leafAttributes.SetUserString("talbelix_location", leaf.Spec.Location);
            if (materialEnabled)
            {
                // Any kind other than FINISH_FASCIA, such as SOFFIT, gets the soffit fallback name
                // and colour.
                if (CommonTrussCustomMaterialPresentation.IsCustomId(leaf.Spec.MaterialId))
                {
                    string fallbackName = leaf.Spec.Kind == "FINISH_FASCIA"
                        ? "talbelix_fascia_generic"
                        : "talbelix_soffit_generic";
                    Color fallbackColor = leaf.Spec.Kind == "FINISH_FASCIA"
                        ? Color.FromArgb(221, 204, 170)
                        : Color.FromArgb(170, 204, 170);
                    leafAttributes.MaterialIndex = CommonTrussCustomMaterialPresentation.EnsureMaterial(
                        doc,
                        customMaterials,
                        leaf.Spec.MaterialId,
                        fallbackName,
                        fallbackColor,
                        CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
                }
                else
                {
                    // Leaves with a non-custom material id all share the white fascia or soffit
                    // material according to their kind.
                    leafAttributes.MaterialIndex = leaf.Spec.Kind == "FINISH_FASCIA"
                        ? fasciaMaterial
                        : soffitMaterial;
                }

                // The object supplies its own material, and its display colour follows that
                // material instead of the layer.
                leafAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                leafAttributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(leafAttributes);
        }

        return attributes;
    }

    /// <summary>
    /// Applies native Rhino texture mappings only for custom textured
    /// finish-fascia and soffit materials.
    /// </summary>
    public static bool ApplyNativeTextureMappings(
        RhinoDoc doc,
        int definitionIndex,
        CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        // A negative index, a missing or deleted definition, or a null member array all return
        // false, the same as "nothing mapped".
        if (definitionIndex < 0)
        {
            return false;
        }

        InstanceDefinition? definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted)
        {
            return false;
        }

        RhinoObject[]? members = definition.GetObjects();
        if (members is null)
        {
            return false;
        }

        // This becomes true once at least one member is mapped, which is what the method returns.
        bool mapped = false;
        foreach (RhinoObject? member in members)
        {
            // Members are skipped when they have no geometry, when their metadata is missing or
            // rejected, or when their material id is not a custom id.
            if (member?.Geometry is null ||
                !TryReadMetadata(member.Geometry, member.Attributes, out string kind, out string materialId, out Vector3d extrusion) ||
                !CommonTrussCustomMaterialPresentation.IsCustomId(materialId))
            {
                continue;
            }

            // These fallbacks match the ones in Prepare, so Resolve here gives the same result as
            // the material chosen at placement.
            string fallbackName = kind == "FINISH_FASCIA"
                ? "talbelix_fascia_generic"
                : "talbelix_soffit_generic";
            Color fallbackColor = kind == "FINISH_FASCIA"
                ? Color.FromArgb(221, 204, 170)
                : Color.FromArgb(170, 204, 170);
            CommonTrussCustomMaterialPresentation.Resolved resolved = CommonTrussCustomMaterialPresentation.Resolve(
                customMaterials,
                materialId,
                fallbackName,
                fallbackColor);
            // Plain-colour materials need no mapping; only textured ones go on.
            if (!resolved.IsTexture)
            {
                continue;
            }

            (Vector3d uAxis, Vector3d vAxis) = MappingAxes(extrusion);
            // The box mapping takes the texture's U size for U and its V size for both V and the
            // third direction.
            TextureMapping mapping = CommonTrussNativeTexturePresentation.CreateBoxMapping(
                doc,
                member.Geometry,
                uAxis,
                vAxis,
                resolved.UInches,
                resolved.VInches,
                resolved.VInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(doc, member, CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
            mapped = true;
        }

        return mapped;
    }

    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string kind,
        out string materialId,
        out Vector3d extrusion)
    {
        // A non-blank geometry value wins over the attributes value. The kind is upper-cased so
        // the kind test ignores case, while the material id keeps its case.
        kind = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey))
            .ToUpperInvariant();
        materialId = FirstValue(geometry.GetUserString(MaterialIdKey), attributes.GetUserString(MaterialIdKey));
        extrusion = Vector3d.Zero;
        string enabled = FirstValue(geometry.GetUserString(MaterialEnabledKey), attributes.GetUserString(MaterialEnabledKey));
        // This rejects kinds other than FINISH_FASCIA or SOFFIT, a materials flag that is not YES,
        // and an empty material id.
        if ((kind != "FINISH_FASCIA" && kind != "SOFFIT") ||
            !string.Equals(enabled, "YES", System.StringComparison.OrdinalIgnoreCase) ||
            materialId.Length == 0)
        {
            return false;
        }

        // The extrusion comes only from the geometry's user string; if it is missing or invalid,
        // the member is not mapped.
        return TryVector(geometry.GetUserString(ExtrusionKey), out extrusion);
    }

    /// <summary>
    /// The mapping plane depends on the largest extrusion component, and ties go to Y, then Z. For
    /// example, (0,10,10) gives (Y,Z), (3,0,-4) gives (X,Y), and (5,1,0) gives (X,Z).
    /// </summary>
    private static (Vector3d UAxis, Vector3d VAxis) MappingAxes(Vector3d extrusion)
    {
        double x = System.Math.Abs(extrusion.X);
        double y = System.Math.Abs(extrusion.Y);
        double z = System.Math.Abs(extrusion.Z);
        if (y >= x && y >= z)
        {
            return (Vector3d.YAxis, Vector3d.ZAxis);
        }

        if (z >= x && z >= y)
        {
            return (Vector3d.XAxis, Vector3d.YAxis);
        }

        return (Vector3d.XAxis, Vector3d.ZAxis);
    }

    private static bool TryVector(string? text, out Vector3d vector)
    {
        vector = Vector3d.Zero;
        // The input must be exactly "x,y,z"; null becomes an empty string, which splits into one
        // part and fails.
        string[] parts = (text ?? string.Empty).Split(',');
        if (parts.Length != 3 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z) ||
            !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            return false;
        }

        vector = new Vector3d(x, y, z);
        // A zero-length vector is rejected because it gives no usable direction for the mapping
        // axes.
        return vector.IsValid && vector.Length > RhinoMath.ZeroTolerance;
    }

    private static string FirstValue(string? first, string? second)
    {
        // Both values are trimmed; if both are blank the result is an empty string, never null.
        return string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
    }

    private static int EnsureWhiteMaterial(RhinoDoc doc, string name)
    {
        Material material = new() { Name = name, DiffuseColor = Color.White };
        // Deleted materials are ignored, and an existing one with this name is overwritten with
        // these settings on every call.
        int existing = doc.Materials.Find(name, true);
        if (existing >= 0)
        {
            if (!doc.Materials.Modify(material, existing, true))
            {
                throw new InvalidOperationException("Rhino could not refresh material '" + name + "'.");
            }

            return existing;
        }

        int index = doc.Materials.Add(material);
        if (index < 0)
        {
            throw new InvalidOperationException("Rhino could not create material '" + name + "'.");
        }

        return index;
    }

    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        string fullPath = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        // UnsetIntIndex is passed as the not-found result, so it is also the value tested below.
        // The layer is created with the whole configured text as its name and no parent.
        int existing = doc.Layers.FindByFullPath(fullPath, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        Layer layer = new() { Name = fullPath };
        int created = doc.Layers.Add(layer);
        if (created < 0)
        {
            throw new InvalidOperationException("Rhino could not create configured finish-fascia/soffit layer '" + fullPath + "'.");
        }

        return created;
    }

    /// <summary>
    /// Matching is case-insensitive, and a null value compares unequal to both, so it is treated as
    /// no.
    /// </summary>
    private static bool IsYes(string value)
    {
        return string.Equals(value, "YES", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "ON", System.StringComparison.OrdinalIgnoreCase);
    }
}
