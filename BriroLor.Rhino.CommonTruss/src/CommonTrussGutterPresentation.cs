/*
 * Builds one Rhino object-attributes record per gutter leaf, index-aligned with the input list.
 * The record carries the leaf's name, user-string tags, a shared layer and, when materials are on,
 * a shared gutter material. The layer and the material are found or created in the document once
 * per call and reused for every leaf.
 */
using System.Drawing;
using System.Globalization;
using System.Numerics;
using global::Rhino;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using BriroLor.Core.Settings;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussGutterPresentation
{
    public static IReadOnlyList<ObjectAttributes> Prepare(RhinoDoc doc,
        GlobalSettings settings, string materialHex,
        IReadOnlyList<CommonTrussGutterRhinoLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        // With layers on, every leaf goes on the configured (or fallback) top-level layer;
        // otherwise the default layer index is used.
        int layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofGutter, "roof_gutter")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        bool setMaterials = IsYes(settings.Materials.MaterialsOption);
        // -1 stays unused when materials are off, because MaterialIndex is then never assigned.
        int materialIndex = setMaterials ? EnsureGutterMaterial(doc, materialHex) : -1;
        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussGutterRhinoLeaf leaf in leaves)
        {
            var item = new ObjectAttributes
            {
                Name = leaf.Name,
                LayerIndex = layerIndex,
                WireDensity = -1
            };
            // Tags are set whether or not materials are applied, so the hex string is recorded
            // even when no material is assigned.
            item.SetUserString("talbelix_object_type", leaf.Kind);
            item.SetUserString("talbelix_side", leaf.Side);
            item.SetUserString("talbelix_end", leaf.End);
            item.SetUserString("talbelix_gutter_style", leaf.Style);
            item.SetUserString("talbelix_gutter_material", materialHex);
            if (setMaterials)
            {
                item.MaterialIndex = materialIndex;
                // Colour is taken from the material, so the object shows the gutter diffuse colour
                // rather than its layer colour.
                item.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                item.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
            attributes.Add(item);
        }
        return attributes;
    }

    private static int EnsureGutterMaterial(RhinoDoc doc, string hex)
    {
        // An existing material of this name (deleted ones skipped) is returned unchanged, so a
        // later call with a different hex keeps the first colour.
        int existing = doc.Materials.Find("talbelix_gutter", true);
        if (existing >= 0) return existing;
        // The hex is read as RRGGBB, e.g. "FF8000" gives red 255, green 128, blue 0 once shifted
        // and masked below; a non-hex string makes int.Parse throw.
        int value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var material = new Material
        {
            Name = "talbelix_gutter",
            DiffuseColor = Color.FromArgb((value >> 16) & 0xff, (value >> 8) & 0xff, value & 0xff)
        };
        int index = doc.Materials.Add(material);
        if (index < 0) throw new InvalidOperationException("Rhino could not create material 'talbelix_gutter'.");
        return index;
    }

    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        string name = string.IsNullOrWhiteSpace(configuredName)
            ? fallbackName : configuredName.Trim();
        // A blank configured name falls back to the given name; a lookup miss returns the unset
        // index, and a new top-level layer is then added under that name.
        int existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex) return existing;
        var layer = new Layer { Name = name };
        int index = doc.Layers.Add(layer);
        if (index < 0) throw new InvalidOperationException($"Rhino could not create configured gutter layer '{name}'.");
        return index;
    }

    /// <summary>
    /// Accepts "YES" or "ON" in any letter case; anything else, including null, counts as off.
    /// </summary>
    private static bool IsYes(string value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
}
