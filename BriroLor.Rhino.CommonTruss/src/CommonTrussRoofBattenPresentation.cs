/*
 * Gives roof-batten solids their layer, material and metadata in two passes. Prepare picks one
 * layer index and one material index for the whole batch. It then builds one ObjectAttributes per
 * leaf, in input order, and writes the object type, material mode and grain data onto both the
 * leaf geometry and the attributes. Once an instance definition holding these objects exists,
 * ApplyNativeTextureMappings reads that metadata back through TryReadWoodMetadata, taking the
 * geometry value first, and maps the wood texture onto each WOOD batten. When layers are off, the
 * batten layer falls back to CommonTrussRhinoPresentation.DefaultLayerIndex, the same fallback the
 * truss lumber uses.
 */
using System;
using System.Drawing;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Roof-batten counterpart of the truss presentation, with its own object type and extra placement
/// metadata.
/// </summary>
internal static class CommonTrussRoofBattenPresentation
{
    /// <summary>
    /// ObjectTypeKey and GrainAngleKey hold the same strings as the truss keys. The stored value,
    /// "ROOF_BATTEN" here, is what keeps each texture pass to its own objects.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    /// <summary>
    /// Written as "YES" or "NO". The texture pass decides from MaterialModeKey, not this key.
    /// </summary>
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    /// <summary>
    /// This material-mode key differs from the truss key, so the two readers never pick up each
    /// other's mode.
    /// </summary>
    private const string MaterialModeKey = "talbelix_batten_material_mode";
    /// <summary>
    /// Holds spec.GrainMode, which is passed unchanged to CreateLumberMapping, whereas the truss
    /// pass always passes "XZ".
    /// </summary>
    private const string GrainModeKey = "talbelix_grain_mode";
    private const string GrainAngleKey = "talbelix_grain_angle_radians";
    private const string KindKey = "talbelix_batten_kind";
    private const string SideKey = "talbelix_batten_side";
    private const string LocationKey = "talbelix_batten_location";
    private const string StationIndexKey = "talbelix_batten_station_index";

    /// <summary>
    /// Returns exactly one attributes object per leaf, in leaves order. With an empty list it still
    /// resolves the layer and material, which may create them, and returns an empty list.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        System.Collections.Generic.IReadOnlyList<CommonTrussRoofBattenRhinoLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);

        // A blank configured name falls back to "roof_batten".
        var layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofBatten, "roof_batten")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        // For example, MaterialsOption "on" with LumberTexture "wood" gives WOOD mode.
        // MaterialsOption "NO" with LumberTexture "WOOD" gives NONE and a material index of -1.
        var nativeWoodEnabled = materialsEnabled && IsWood(settings.Materials.LumberTexture);
        // Uses the same material and texture names as the truss lumber, so both share one document
        // material.
        var materialIndex = !materialsEnabled
            ? -1
            : nativeWoodEnabled
                ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                    doc,
                    CommonTrussRhinoPresentation.WoodLumberMaterialName,
                    CommonTrussRhinoPresentation.LumberTextureFileName,
                    CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                : EnsureSolidLumberMaterial(doc, settings.Materials.LumberColor);

        var attributes = new System.Collections.Generic.List<ObjectAttributes>(leaves.Count);
        foreach (var leaf in leaves)
        {
            var item = new ObjectAttributes
            {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = nativeWoodEnabled ? -1 : 1
            };
            // SetMetadata writes geometry user strings in place on leaf.Geometry as well as on the
            // returned attributes.
            SetMetadata(leaf.Geometry, item, leaf.Spec, materialsEnabled, nativeWoodEnabled);
            // Only a real material index switches material and colour to come from the object;
            // otherwise the layer settings stay in force.
            if (materialIndex >= 0)
            {
                item.MaterialIndex = materialIndex;
                item.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                item.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
            attributes.Add(item);
        }

        return attributes;
    }

    /// <summary>
    /// Must run after the definition holding the battens exists. A negative index, a deleted
    /// definition or a null object list returns without changing anything.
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
            // Unlike the truss path, a batten with missing or bad grain data is skipped rather
            // than raising an error.
            if (rhinoObject is null
                || rhinoObject.Geometry is null
                || !TryReadWoodMetadata(rhinoObject.Geometry, rhinoObject.Attributes, out var grainMode, out var grainAngle))
            {
                continue;
            }

            // The mapping goes on PrimaryMappingChannel, the same channel the wood material was
            // created with in Prepare, so the image texture reads this mapping.
            var mapping = CommonTrussNativeTexturePresentation.CreateLumberMapping(
                doc,
                rhinoObject.Geometry,
                grainMode,
                grainAngle,
                false);
            CommonTrussNativeTexturePresentation.ApplyMapping(
                doc,
                rhinoObject,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                mapping);
        }
    }

    /// <summary>
    /// The mode is "NONE" when materials are off, "WOOD" when wood is on, and "SOLID" otherwise,
    /// matching the values TryReadWoodMetadata compares against.
    /// </summary>
    private static void SetMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        CommonTrussRoofBattenSolidSpec spec,
        bool materialsEnabled,
        bool woodEnabled)
    {
        var materialMode = !materialsEnabled ? "NONE" : woodEnabled ? "WOOD" : "SOLID";
        // The round-trip "R" format with the invariant culture lets TryReadWoodMetadata parse back
        // the same double whatever the machine locale.
        var grainAngleText = spec.GrainAngleRadians.ToString("R", CultureInfo.InvariantCulture);
        geometry.SetUserString(ObjectTypeKey, "ROOF_BATTEN");
        geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        geometry.SetUserString(MaterialModeKey, materialMode);
        geometry.SetUserString(GrainModeKey, spec.GrainMode);
        geometry.SetUserString(GrainAngleKey, grainAngleText);
        attributes.SetUserString(ObjectTypeKey, "ROOF_BATTEN");
        attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        attributes.SetUserString(MaterialModeKey, materialMode);
        attributes.SetUserString(GrainModeKey, spec.GrainMode);
        attributes.SetUserString(GrainAngleKey, grainAngleText);
        // Kind, side, location and station index are added here to the attributes only; the
        // geometry builder already wrote them on the Brep, and the texture pass does not read them.
        attributes.SetUserString(KindKey, spec.Kind);
        attributes.SetUserString(SideKey, spec.Side);
        attributes.SetUserString(LocationKey, spec.Location);
        attributes.SetUserString(
            StationIndexKey,
            spec.StationIndex.ToString(CultureInfo.InvariantCulture));
    }

    private static bool TryReadWoodMetadata(
        GeometryBase geometry,
        ObjectAttributes attributes,
        out string grainMode,
        out double grainAngle)
    {
        // The out values are reset first, so a false return leaves an empty mode and a zero angle.
        grainMode = string.Empty;
        grainAngle = 0;
        // FirstValue takes the geometry value and uses the attributes value only when the geometry
        // one is null or whitespace.
        var objectType = FirstValue(
            geometry.GetUserString(ObjectTypeKey),
            attributes.GetUserString(ObjectTypeKey));
        var materialMode = FirstValue(
            geometry.GetUserString(MaterialModeKey),
            attributes.GetUserString(MaterialModeKey));
        if (!string.Equals(objectType, "ROOF_BATTEN", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(materialMode, "WOOD", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        grainMode = FirstValue(
            geometry.GetUserString(GrainModeKey),
            attributes.GetUserString(GrainModeKey));
        var angleText = FirstValue(
            geometry.GetUserString(GrainAngleKey),
            attributes.GetUserString(GrainAngleKey));
        // Returns true only for a WOOD batten with a non-empty grain mode and a finite parsed
        // angle.
        return grainMode.Length > 0
            && double.TryParse(
                angleText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out grainAngle)
            && double.IsFinite(grainAngle);
    }

    /// <summary>
    /// Looks the material up by the same name the truss class uses, so whichever call creates it
    /// first fixes its colour, and a later LumberColor is ignored.
    /// </summary>
    private static int EnsureSolidLumberMaterial(RhinoDoc doc, RgbColor color)
    {
        var material = new Material
        {
            Name = CommonTrussRhinoPresentation.SolidLumberMaterialName,
            DiffuseColor = Color.FromArgb(color.R, color.G, color.B)
        };
        var existingIndex = doc.Materials.Find(material.Name, true);
        if (existingIndex >= 0)
        {
            return existingIndex;
        }

        var materialIndex = doc.Materials.Add(material);
        if (materialIndex < 0)
        {
            throw new InvalidOperationException($"Rhino could not create material '{material.Name}'.");
        }

        return materialIndex;
    }

    /// <summary>
    /// Reuses a layer found by full path under the trimmed name. Otherwise it adds a new layer with
    /// that name and throws if Rhino rejects it.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        var name = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        var existingIndex = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existingIndex != RhinoMath.UnsetIntIndex)
        {
            return existingIndex;
        }

        var addedIndex = doc.Layers.Add(new Layer { Name = name });
        if (addedIndex < 0)
        {
            throw new InvalidOperationException(
                $"Rhino could not create the configured roof-batten layer '{name}'.");
        }

        return addedIndex;
    }

    /// <summary>
    /// For example, " WOOD " with anything gives "WOOD", and " " with null gives an empty string,
    /// never null.
    /// </summary>
    private static string FirstValue(string? first, string? second)
    {
        return string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
    }

    /// <summary>
    /// Only "YES" or "ON", in any case, return true; null or any other text returns false.
    /// </summary>
    private static bool IsYes(string value)
    {
        return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "YES" or "WOOD", in any case, select wood; a colour-only setting such as "NO" keeps the
    /// solid material.
    /// </summary>
    private static bool IsWood(string value)
    {
        return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "WOOD", StringComparison.OrdinalIgnoreCase);
    }
}
