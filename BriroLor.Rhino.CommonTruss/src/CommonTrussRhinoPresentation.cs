/*
 * Turns truss member geometry into Rhino presentation data: optionally converts extrusions to
 * Breps, builds per-member object attributes with a layer and a material, and later applies
 * texture mappings to the objects of a block definition. Prepare writes the same tags (object
 * type, member name, grain angle, material mode) onto each geometry and onto its attributes.
 * ApplyNativeTextureMappings reads those tags back from a definition's objects, so it depends on
 * geometry and attributes produced by Prepare. Layers and materials are looked up by name and
 * created only when missing.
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

internal static class CommonTrussRhinoPresentation
{
    public const string SolidLumberMaterialName = "talbelix_lumber";
    public const string WoodLumberMaterialName = "talbelix_lumber_horz";
    public const string LumberTextureFileName = "LUMBERHORZ.jpg";
    public const double LumberTextureLengthInches = 120.0;
    public const double LumberTextureWidthInches = 5.0;
    /// <summary>
    /// These user-string keys are shared by the writer (Prepare) and the reader
    /// (ApplyNativeTextureMappings), so renaming one breaks the texture pass for existing objects.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MemberNameKey = "talbelix_member_name";
    private const string GrainAngleKey = "talbelix_grain_angle_radians";
    private const string MaterialModeKey = "brirolor_lumber_material_mode";

    /// <summary>
    /// Converts extrusions to Breps only when materials are enabled and the lumber texture is wood,
    /// the same condition Prepare uses for nativeWoodEnabled. Otherwise the input list itself is
    /// returned. The result keeps the input's order and count, so it stays index-aligned with the
    /// profiles passed to Prepare.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<GeometryBase> PrepareDefinitionGeometry(
        GlobalSettings settings,
        System.Collections.Generic.IReadOnlyList<GeometryBase> geometry)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(geometry);
        if (!(IsYes(settings.Materials.MaterialsOption) && IsWood(settings.Materials.LumberTexture)))
        {
            return geometry;
        }

        var result = new System.Collections.Generic.List<GeometryBase>(geometry.Count);
        foreach (var item in geometry)
        {
            if (item is Extrusion extrusion)
            {
                var brep = extrusion.ToBrep(false);
                // A null, invalid or non-solid Brep aborts the whole batch rather than silently
                // dropping a member.
                if (brep is null || !brep.IsValid || !brep.IsSolid)
                {
                    throw new InvalidOperationException(
                        "Rhino could not convert a Fink lumber extrusion to the validated closed Brep representation.");
                }

                result.Add(brep);
            }
            else
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// Requires profiles and geometry to be aligned by index; profile i describes geometry i. It
    /// mutates the geometry in place by adding user strings, and returns one ObjectAttributes per
    /// member in the same order.
    /// </summary>
    public static CommonTrussPresentationPlan Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        System.Collections.Generic.IReadOnlyList<CommonTrussMemberProfile> profiles,
        System.Collections.Generic.IReadOnlyList<GeometryBase> geometry)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(geometry);
        if (profiles.Count != geometry.Count)
        {
            throw new InvalidOperationException("Fink member profiles and Rhino geometry are not aligned.");
        }

        var defaultLayerIndex = DefaultLayerIndex(doc);
        // With layers disabled, members go on the current or fallback default layer resolved
        // above.
        var targetLayerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofTruss)
            : defaultLayerIndex;
        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        var nativeWoodEnabled = materialsEnabled && IsWood(settings.Materials.LumberTexture);
        // A value of -1 means no material; the check before assigning MaterialIndex relies on this
        // sentinel.
        var materialIndex = -1;
        if (materialsEnabled)
        {
            materialIndex = nativeWoodEnabled
                ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(
                    doc,
                    WoodLumberMaterialName,
                    LumberTextureFileName,
                    CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                : EnsureSolidLumberMaterial(doc, settings.Materials.LumberColor);
        }

        var attributes = new System.Collections.Generic.List<ObjectAttributes>(profiles.Count);
        for (var index = 0; index < profiles.Count; index++)
        {
            var profile = profiles[index];
            var memberGeometry = geometry[index];
            // The "R" round-trip format with the invariant culture lets the reader parse back the
            // exact double. For example, 0.5235987755982988 survives unchanged regardless of the
            // user's decimal separator.
            var grainAngleText = profile.GrainAngleRadians.ToString(
                "R",
                CultureInfo.InvariantCulture);
            // Tags go on both the geometry and the attributes; the reader prefers the geometry
            // value and falls back to the attribute value.
            memberGeometry.SetUserString(ObjectTypeKey, "TRUSS_LUMBER");
            memberGeometry.SetUserString(MemberNameKey, profile.Name);
            memberGeometry.SetUserString(GrainAngleKey, grainAngleText);
            // The mode is WOOD for native wood, SOLID for a plain colored material, and NONE when
            // materials are off. Only WOOD members receive texture mappings later.
            memberGeometry.SetUserString(
                MaterialModeKey,
                nativeWoodEnabled ? "WOOD" : materialsEnabled ? "SOLID" : "NONE");
            // A WireDensity of -1 hides surface isocurves for wood members; 1 keeps the default
            // density.
            var memberAttributes = new ObjectAttributes
            {
                Name = profile.Name,
                LayerIndex = targetLayerIndex,
                WireDensity = nativeWoodEnabled ? -1 : 1
            };
            memberAttributes.SetUserString(ObjectTypeKey, "TRUSS_LUMBER");
            memberAttributes.SetUserString(MemberNameKey, profile.Name);
            memberAttributes.SetUserString(GrainAngleKey, grainAngleText);
            memberAttributes.SetUserString(
                MaterialModeKey,
                nativeWoodEnabled ? "WOOD" : materialsEnabled ? "SOLID" : "NONE");
            // Assigning the material to the object and the color from the material makes the
            // per-object material override the layer's material and color.
            if (materialIndex >= 0)
            {
                memberAttributes.MaterialIndex = materialIndex;
                memberAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                memberAttributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }

            attributes.Add(memberAttributes);
        }

        return new CommonTrussPresentationPlan(
            attributes,
            defaultLayerIndex,
            targetLayerIndex,
            materialIndex,
            nativeWoodEnabled);
    }

    /// <summary>
    /// Returns silently for a negative index or a missing or deleted definition. It skips null
    /// objects and any object whose tags, compared case-insensitively, are not TRUSS_LUMBER with
    /// WOOD. It throws only when a wood member lacks a usable grain angle.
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
            if (rhinoObject is null || rhinoObject.Geometry is null)
            {
                continue;
            }

            var objectType = FirstValue(
                rhinoObject.Geometry.GetUserString(ObjectTypeKey),
                rhinoObject.Attributes.GetUserString(ObjectTypeKey));
            var materialMode = FirstValue(
                rhinoObject.Geometry.GetUserString(MaterialModeKey),
                rhinoObject.Attributes.GetUserString(MaterialModeKey));
            if (!string.Equals(objectType, "TRUSS_LUMBER", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(materialMode, "WOOD", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var grainAngleText = FirstValue(
                rhinoObject.Geometry.GetUserString(GrainAngleKey),
                rhinoObject.Attributes.GetUserString(GrainAngleKey));
            // NumberStyles.Float parses "NaN" and "Infinity" successfully, so the IsFinite check
            // is needed to reject them along with missing or malformed text.
            if (!double.TryParse(
                    grainAngleText,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var grainAngle)
                || !double.IsFinite(grainAngle))
            {
                throw new InvalidOperationException(
                    $"Rhino could not resolve native lumber grain metadata for '{rhinoObject.Attributes.Name}'.");
            }

            // Each member gets its own mapping built from its geometry and its parsed grain angle,
            // so members at different slopes get correctly rotated grain.
            var mapping = CommonTrussNativeTexturePresentation.CreateLumberMapping(
                doc,
                rhinoObject.Geometry,
                "XZ",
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
    /// Falls back in order: the current layer, then layer 0, and finally a newly created "Default"
    /// layer when the table is empty.
    /// </summary>
    public static int DefaultLayerIndex(RhinoDoc doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var currentIndex = doc.Layers.CurrentLayerIndex;
        if (currentIndex >= 0)
        {
            return currentIndex;
        }

        if (doc.Layers.Count > 0)
        {
            return 0;
        }

        var added = doc.Layers.Add(new Layer { Name = "Default" });
        if (added < 0)
        {
            throw new InvalidOperationException("Rhino could not resolve the default layer.");
        }

        return added;
    }

    /// <summary>
    /// Blank names become "roof_truss", and surrounding whitespace is trimmed. The name is looked
    /// up as a full path; if it is not found, a top-level layer with that name is added.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName)
    {
        var name = string.IsNullOrWhiteSpace(configuredName) ? "roof_truss" : configuredName.Trim();
        // Passing UnsetIntIndex as the not-found value makes the comparison below an exact miss
        // test.
        var existingIndex = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existingIndex != RhinoMath.UnsetIntIndex)
        {
            return existingIndex;
        }

        var addedIndex = doc.Layers.Add(new Layer { Name = name });
        if (addedIndex < 0)
        {
            throw new InvalidOperationException($"Rhino could not create layer '{name}'.");
        }

        return addedIndex;
    }

    /// <summary>
    /// An existing material with this name is reused as is. Its diffuse color is not updated to the
    /// configured color, and the Material built here is then discarded.
    /// </summary>
    private static int EnsureSolidLumberMaterial(RhinoDoc doc, RgbColor color)
    {
        var material = new Material
        {
            Name = SolidLumberMaterialName,
            DiffuseColor = Color.FromArgb(color.R, color.G, color.B)
        };
        // The second argument makes the search skip deleted materials.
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
    /// Returns the trimmed first value unless it is null or whitespace, else the trimmed second
    /// value, else an empty string. For example, ("  ", " WOOD ") gives "WOOD" and (null, null)
    /// gives "".
    /// </summary>
    private static string FirstValue(string? first, string? second)
    {
        return string.IsNullOrWhiteSpace(first) ? second?.Trim() ?? string.Empty : first.Trim();
    }

    /// <summary>
    /// Accepts "YES" or "ON" in any case; null or any other text counts as disabled.
    /// </summary>
    private static bool IsYes(string value)
    {
        return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "YES" or "WOOD" in any case, so a lumber texture of "YES" also selects native wood.
    /// </summary>
    private static bool IsWood(string value)
    {
        return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "WOOD", StringComparison.OrdinalIgnoreCase);
    }
}
