/*
 * Builds one ObjectAttributes per roof label leaf, in leaf order, for use when the labels are
 * added to the document. When layers are enabled, ROOF_DIM2 labels go to one named layer and all
 * other labels to a second one, each found or created by name; otherwise the document's default
 * layer is used. A configured label color is applied when materials are enabled. Kind, side and
 * layer-role keys are written both to the attributes and onto each leaf's geometry, so the passed
 * leaves are changed, and layer creation changes the document.
 */
using Rhino;
using Rhino.DocObjects;
using BriroLor.Core.Settings;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Creates presentation attributes for roof annotation text.
/// </summary>
internal static class CommonTrussRoofLabelPresentation
{
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string SideKey = "talbelix_roof_side";
    private const string TextRoleKey = "talbelix_label_role";

    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussRoofLabelRhinoLeaf> leaves)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        if (leaves.Count == 0)
        {
            return Array.Empty<ObjectAttributes>();
        }

        // Settings count as on only for "YES" or "ON" in any case; any other value, including
        // null, counts as off.
        bool applyLayers = IsYes(settings.Layers.LayersOption);
        int defaultLayerIndex = CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        // A layer is found or created only when some leaf uses it, so no empty layer appears.
        // Labels whose role is not ROOF_DIM2 use this index, which falls back to the default layer
        // when no leaf is ROOF_DIM3.
        int dim3LayerIndex = !applyLayers ||
            !leaves.Any(leaf => leaf.Spec.LayerRole == "ROOF_DIM3")
            ? defaultLayerIndex
            : EnsureFlatLayer(doc, settings.Layers.RoofDim3, "roof_dim3");
        int dim2LayerIndex = !applyLayers ||
            !leaves.Any(leaf => leaf.Spec.LayerRole == "ROOF_DIM2")
            ? defaultLayerIndex
            : EnsureFlatLayer(doc, settings.Layers.RoofDim2, "roof_dim2");
        bool applyColors = IsYes(settings.Materials.MaterialsOption);

        var attributes = new List<ObjectAttributes>(leaves.Count);
        foreach (CommonTrussRoofLabelRhinoLeaf leaf in leaves)
        {
            var item = new ObjectAttributes
            {
                Name = leaf.Spec.Name,
                LayerIndex = leaf.Spec.LayerRole == "ROOF_DIM2"
                    ? dim2LayerIndex
                    : dim3LayerIndex,
            };
            item.SetUserString(ObjectTypeKey, leaf.Spec.Kind);
            item.SetUserString(SideKey, leaf.Spec.Side);
            item.SetUserString(TextRoleKey, leaf.Spec.LayerRole);
            leaf.Geometry.SetUserString(ObjectTypeKey, leaf.Spec.Kind);
            leaf.Geometry.SetUserString(SideKey, leaf.Spec.Side);
            leaf.Geometry.SetUserString(TextRoleKey, leaf.Spec.LayerRole);
            // Both the materials setting and the leaf's own flag are needed; ColorFromObject makes
            // the object color override the layer color.
            if (applyColors && leaf.Spec.UseLabelColor)
            {
                RgbColor color = settings.Materials.LabelColor;
                item.ObjectColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
                item.ColorSource = ObjectColorSource.ColorFromObject;
            }
            attributes.Add(item);
        }

        return attributes;
    }

    /// <summary>
    /// Uses the trimmed configured name, or the fallback when it is blank, as a single top-level
    /// layer and reuses an existing layer with that full path. FindByFullPath returns the unset
    /// index when nothing matches.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        string full = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        int existing = doc.Layers.FindByFullPath(full, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }

        int created = doc.Layers.Add(new Layer { Name = full });
        // Layers.Add returns a negative index on failure, which is turned into an exception.
        return created >= 0
            ? created
            : throw new InvalidOperationException(
                $"Rhino could not create the configured roof-label layer '{full}'.");
    }

    private static bool IsYes(string value) =>
        string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
}
