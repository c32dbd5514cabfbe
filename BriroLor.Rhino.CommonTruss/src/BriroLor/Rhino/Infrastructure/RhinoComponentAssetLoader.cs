using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.Infrastructure;

/// <summary>
/// Block definitions of the bundled components (the hurricane ties), one per asset id.
/// </summary>
internal static class RhinoComponentAssetLoader
{
    /// <summary>
    /// The document's definition named after the asset id (for example "H2.5A"), added on first
    /// use. The component block files are not shipped, so the definition added is a blank
    /// placeholder block that holds no geometry.
    /// </summary>
    public static InstanceDefinition EnsureEmbeddedDefinition(RhinoDoc doc, string assetId)
    {
        InstanceDefinition? existing = doc.InstanceDefinitions.Find(assetId);
        if (existing is not null) return existing;
        int index = doc.InstanceDefinitions.Add(assetId, $"Talbelix component {assetId} (placeholder)", Point3d.Origin,
            Array.Empty<GeometryBase>(), Array.Empty<ObjectAttributes>());
        return doc.InstanceDefinitions[index]
            ?? throw new InvalidOperationException($"The component block {assetId} could not be added to the document.");
    }
}
