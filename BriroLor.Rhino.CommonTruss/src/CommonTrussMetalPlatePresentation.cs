/*
 * Prepares the Rhino object attributes for metal connector plates and later gives those plates
 * planar texture mappings. Prepare resolves the plate layer and an optional image material from
 * the global settings. It then returns one attributes object per leaf, in leaf order, tagged with
 * the plate type, side and rotation as user strings. ApplyNativeTextureMappings needs an existing
 * block definition: it scans the definition's objects, reads those tags back from the geometry
 * first and the attributes second, and maps the texture along each metal plate's rotated width and
 * height directions.
 */
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussMetalPlatePresentation
{
    public const string MetalPlateMaterialName = "talbelix_mpc";
    public const string MetalPlateTextureFileName = "METAL_MPC.jpg";
    /// <summary>
    /// Tile size in inches passed to the planar mapping together with the u and v axes built below.
    /// </summary>
    public const double MetalPlateTextureWidthInches = 2.0;
    public const double MetalPlateTextureHeightInches = 1.375;

    /// <summary>
    /// These keys match the ones CommonTrussMetalPlateRhinoGeometry writes onto the extrusion
    /// geometry, so the lookups can find either copy.
    /// </summary>
    private const string PlateSideKey = "talbelix_plate_side";
    private const string PlateTypeKey = "talbelix_plate_type";
    private const string PlateRotationKey = "talbelix_plate_rotation_radians";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussMetalPlateLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);

        int defaultLayer = CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        // A layer is used only when the option reads YES or ON; otherwise plates go on the layer
        // DefaultLayerIndex returns.
        int plateLayer = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofMpc)
            : defaultLayer;

        // -1 means no material, and the attributes below then keep their default material and
        // color sources.
        int materialIndex = IsYes(settings.Materials.MaterialsOption)
            ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                doc,
                MetalPlateMaterialName,
                MetalPlateTextureFileName,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
            : -1;

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussMetalPlateLeaf leaf in leaves)
        {
            var attrs = new ObjectAttributes
            {
                Name = leaf.ObjectName,
                LayerIndex = plateLayer,
                WireDensity = 1
            };
            attrs.SetUserString(PlateTypeKey, "METAL");
            attrs.SetUserString(PlateSideKey, leaf.Side);
            // The "R" format keeps the full double, so the mapping step rebuilds the same rotation
            // used for the profile.
            attrs.SetUserString(
                PlateRotationKey,
                leaf.Spec.RotationRadians.ToString("R", CultureInfo.InvariantCulture));
            if (materialIndex >= 0)
            {
                attrs.MaterialIndex = materialIndex;
                attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attrs.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
            attributes.Add(attrs);
        }

        return attributes;
    }

    public static void ApplyNativeTextureMappings(RhinoDoc doc, int definitionIndex)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Returns quietly for a negative index, a missing or deleted definition, or a null object
        // list. A METAL object with unreadable rotation or a side other than FRONT or BACK throws,
        // leaving earlier objects already mapped.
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

        foreach (RhinoObject rhinoObject in objects)
        {
            if (rhinoObject?.Geometry is null)
            {
                continue;
            }

            string? plateType = FirstValue(
                rhinoObject.Geometry.GetUserString(PlateTypeKey),
                rhinoObject.Attributes.GetUserString(PlateTypeKey));
            if (!string.Equals(plateType, "METAL", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string? side = FirstValue(
                rhinoObject.Geometry.GetUserString(PlateSideKey),
                rhinoObject.Attributes.GetUserString(PlateSideKey));
            string? rotationText = FirstValue(
                rhinoObject.Geometry.GetUserString(PlateRotationKey),
                rhinoObject.Attributes.GetUserString(PlateRotationKey));
            if (!double.TryParse(
                    rotationText,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double rotation) ||
                !double.IsFinite(rotation))
            {
                throw new InvalidOperationException(
                    $"Rhino could not resolve plate rotation metadata for '{rhinoObject.Attributes.Name}'.");
            }

            if (!string.Equals(side, "FRONT", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(side, "BACK", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Rhino could not resolve plate side metadata for '{rhinoObject.Attributes.Name}'.");
            }

            // u and v are the plate's width and height directions after the same rotation
            // RotatedProfile applies, in the XZ plane: at rotation 0 they are +X and +Z, and at
            // π/2, u is -Z and v is +X.
            var uAxis = new Vector3d(Math.Cos(rotation), 0.0, -Math.Sin(rotation));
            var vAxis = new Vector3d(Math.Sin(rotation), 0.0, Math.Cos(rotation));
            TextureMapping mapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                doc,
                uAxis,
                vAxis,
                MetalPlateTextureWidthInches,
                MetalPlateTextureHeightInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(
                doc,
                rhinoObject,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                mapping);
        }
    }

    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName)
    {
        // A blank name falls back to "roof_mpc". An existing layer at that full path is reused;
        // otherwise a top-level layer named with the path is added, and a negative index from Add
        // throws.
        string path = string.IsNullOrWhiteSpace(configuredName) ? "roof_mpc" : configuredName.Trim();
        int existing = doc.Layers.FindByFullPath(path, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        int created = doc.Layers.Add(new Layer { Name = path });
        if (created < 0)
        {
            throw new InvalidOperationException(
                $"Rhino could not create the configured connector-plate layer '{path}'.");
        }
        return created;
    }

    private static string FirstValue(string? first, string? second)
    {
        // Returns the trimmed first value when it has text, otherwise the trimmed second,
        // otherwise an empty string, so callers never get null.
        return string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
    }

    /// <summary>
    /// Null or any other text counts as off.
    /// </summary>
    private static bool IsYes(string value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
}
