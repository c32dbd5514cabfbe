/*
 * Builds and tidies the contents of Rhino block definitions for a common truss assembly. Five
 * appenders grow a pair of parallel geometry and attribute arrays by adding one group of leaves at
 * a time, so that index i of the geometry always pairs with index i of the attributes. Records
 * carry prepared definition contents and the build data for the normal and gable variants. The
 * remaining helpers delete definitions, collect nested definition indices, choose a free
 * definition name, stamp assembly data with the serialized payload, and convert points.
 */
using BriroLor.Core.Assemblies;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Product;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Text.Json;

namespace BriroLor.Rhino.CommonTruss;

internal static partial class CommonTrussAssemblyService
{
    /// <summary>
    /// Replaces both ref arrays with longer copies rather than editing them, so callers must pass
    /// the arrays they keep using. For example, 10 existing items plus 3 leaves give two 13-item
    /// arrays, with the leaves at indices 10 to 12 in their given order.
    /// </summary>
    private static void AppendRoofReturnCladdingLeaves(
        IReadOnlyList<CommonTrussRoofReturnCladdingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        // The check runs before anything is built, so on a mismatch both outer arrays are left
        // exactly as passed in.
        if (leaves.Count != leafAttributes.Count)
        {
            throw new System.InvalidOperationException(
                "Roof Return cladding geometry and attributes are not aligned.");
        }

        // With no leaves, the caller keeps the same array instances and nothing is allocated.
        if (leaves.Count == 0)
        {
            return;
        }

        var combinedGeometry = new System.Collections.Generic.List<GeometryBase>(
            outerGeometry.Length + leaves.Count);
        combinedGeometry.AddRange(outerGeometry);
        combinedGeometry.AddRange(leaves.Select(leaf => leaf.Geometry));

        var combinedAttributes = new System.Collections.Generic.List<ObjectAttributes>(
            outerAttributes.Length + leafAttributes.Count);
        combinedAttributes.AddRange(outerAttributes);
        combinedAttributes.AddRange(leafAttributes);

        // Any other reference to the old arrays still sees the shorter contents; only the ref
        // variables are updated.
        outerGeometry = [.. combinedGeometry];
        outerAttributes = [.. combinedAttributes];
    }

    /// <summary>
    /// Works like the roof-return appender: it checks alignment first, returns early when the list
    /// is empty, and otherwise concatenates both arrays in the same order.
    /// </summary>
    private static void AppendSoffitLeaves(
        IReadOnlyList<CommonTrussSoffitRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
        {
            throw new System.InvalidOperationException(
                "Finish-fascia/soffit geometry and attributes are not aligned.");
        }

        if (leaves.Count == 0)
        {
            return;
        }

        var combinedGeometry = new System.Collections.Generic.List<GeometryBase>(
            outerGeometry.Length + leaves.Count);
        combinedGeometry.AddRange(outerGeometry);
        combinedGeometry.AddRange(leaves.Select(leaf => leaf.Geometry));

        var combinedAttributes = new System.Collections.Generic.List<ObjectAttributes>(
            outerAttributes.Length + leafAttributes.Count);
        combinedAttributes.AddRange(outerAttributes);
        combinedAttributes.AddRange(leafAttributes);

        outerGeometry = [.. combinedGeometry];
        outerAttributes = [.. combinedAttributes];
    }

    /// <summary>
    /// Works like the roof-return appender: it checks alignment first, returns early when the list
    /// is empty, and otherwise concatenates both arrays in the same order.
    /// </summary>
    private static void AppendGutterLeaves(
        IReadOnlyList<CommonTrussGutterRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
        {
            throw new System.InvalidOperationException(
                "Gutter/downspout geometry and attributes are not aligned.");
        }

        if (leaves.Count == 0)
        {
            return;
        }

        var combinedGeometry = new System.Collections.Generic.List<GeometryBase>(
            outerGeometry.Length + leaves.Count);
        combinedGeometry.AddRange(outerGeometry);
        combinedGeometry.AddRange(leaves.Select(leaf => leaf.Geometry));

        var combinedAttributes = new System.Collections.Generic.List<ObjectAttributes>(
            outerAttributes.Length + leafAttributes.Count);
        combinedAttributes.AddRange(outerAttributes);
        combinedAttributes.AddRange(leafAttributes);

        outerGeometry = [.. combinedGeometry];
        outerAttributes = [.. combinedAttributes];
    }

    /// <summary>
    /// Works like the roof-return appender: it checks alignment first, returns early when the list
    /// is empty, and otherwise concatenates both arrays in the same order.
    /// </summary>
    private static void AppendCeilingGypsumLeaves(
        IReadOnlyList<CommonTrussCeilingGypsumRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
        {
            throw new System.InvalidOperationException(
                "Ceiling-gypsum geometry and attributes are not aligned.");
        }

        if (leaves.Count == 0)
        {
            return;
        }

        var combinedGeometry = new System.Collections.Generic.List<GeometryBase>(
            outerGeometry.Length + leaves.Count);
        combinedGeometry.AddRange(outerGeometry);
        combinedGeometry.AddRange(leaves.Select(leaf => leaf.Geometry));

        var combinedAttributes = new System.Collections.Generic.List<ObjectAttributes>(
            outerAttributes.Length + leafAttributes.Count);
        combinedAttributes.AddRange(outerAttributes);
        combinedAttributes.AddRange(leafAttributes);

        outerGeometry = [.. combinedGeometry];
        outerAttributes = [.. combinedAttributes];
    }

    /// <summary>
    /// Works like the roof-return appender: it checks alignment first, returns early when the list
    /// is empty, and otherwise concatenates both arrays in the same order.
    /// </summary>
    private static void AppendCeilingInsulationLeaves(
        IReadOnlyList<CommonTrussCeilingInsulationRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
        {
            throw new System.InvalidOperationException(
                "Ceiling-insulation geometry and attributes are not aligned.");
        }

        if (leaves.Count == 0)
        {
            return;
        }

        var combinedGeometry = new System.Collections.Generic.List<GeometryBase>(
            outerGeometry.Length + leaves.Count);
        combinedGeometry.AddRange(outerGeometry);
        combinedGeometry.AddRange(leaves.Select(leaf => leaf.Geometry));

        var combinedAttributes = new System.Collections.Generic.List<ObjectAttributes>(
            outerAttributes.Length + leafAttributes.Count);
        combinedAttributes.AddRange(outerAttributes);
        combinedAttributes.AddRange(leafAttributes);

        outerGeometry = [.. combinedGeometry];
        outerAttributes = [.. combinedAttributes];
    }

    /// <summary>
    /// Geometry and Attributes are read as parallel arrays, the shape the appenders produce.
    /// </summary>
    private sealed record PreparedDefinition(
        GeometryBase[] Geometry,
        ObjectAttributes[] Attributes,
        int DefaultLayerIndex);

    /// <summary>
    /// Holds the gable variant's contents and naming apart from the normal variant's fields in
    /// CommonTrussRhinoBuildData.
    /// </summary>
    private sealed record CommonTrussGableBuildData(
        IReadOnlyList<GeometryBase> Geometry,
        IReadOnlyList<CommonTrussMemberProfile> Members,
        IReadOnlyList<CommonTrussMetalPlateSpec> MetalPlates,
        string DefinitionName,
        string DefinitionDescription);

    private sealed partial record CommonTrussRhinoBuildData(
        IReadOnlyList<GeometryBase> NormalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> NormalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> NormalMetalPlates,
        CommonTrussGableBuildData Gable,
        Transform InstanceTransform,
        string NormalDefinitionName,
        string AssemblyName,
        string GeometryState,
        string NormalDefinitionDescription);

    /// <summary>
    /// Deletes in reverse of the order given, so the last listed index goes first. Instances that
    /// reference these definitions are not deleted. The result of each Delete call is ignored, so a
    /// failed delete passes silently.
    /// </summary>
    private static void DeleteDefinitions(
        RhinoDoc doc,
        IEnumerable<int> indices)
    {
        foreach (var index in indices.Reverse())
        {
            doc.InstanceDefinitions.Delete(index, deleteReferences: false, quiet: true);
        }
    }

    /// <summary>
    /// Only "YES" or "ON" in any letter case count as true; "TRUE", "1", an empty string and null
    /// all give false.
    /// </summary>
    private static bool IsYes(string value) =>
        string.Equals(value, "YES", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "ON", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks only at the definition's direct objects and does not recurse into deeper nesting.
    /// Duplicates are dropped while first-seen order is kept, so children referencing A, B, A give
    /// [A, B].
    /// </summary>
    private static System.Collections.Generic.List<int> NestedDefinitionIndices(
        InstanceDefinition definition)
    {
        var indices = new System.Collections.Generic.List<int>();
        foreach (var rhinoObject in definition.GetObjects())
        {
            if (rhinoObject is not InstanceObject instanceObject)
            {
                continue;
            }

            var index = instanceObject.InstanceDefinition.Index;
            if (!indices.Contains(index))
            {
                indices.Add(index);
            }
        }

        return indices;
    }

    /// <summary>
    /// Keeps the preferred name when it is unused, or when it already belongs to
    /// allowedExistingIndex, which covers redefining that same definition in place. The default of
    /// -1 matches no real index. In every other case, Rhino supplies an unused name derived from
    /// the preferred one.
    /// </summary>
    private static string UniqueDefinitionName(
        RhinoDoc doc,
        string preferred,
        int allowedExistingIndex = -1)
    {
        var existing = doc.InstanceDefinitions.Find(preferred);
        if (existing is null || existing.Index == allowedExistingIndex)
        {
            return preferred;
        }

        return doc.InstanceDefinitions.GetUnusedInstanceDefinitionName(preferred);
    }

    /// <summary>
    /// Copies the existing parameters into a new case-insensitive dictionary, so the existing
    /// object's dictionary is not changed. If that copy meets two keys that differ only by case,
    /// the constructor throws. The schema version, assembly type and extension data carry over from
    /// the existing data. The generator version, truss family and update time are always restamped.
    /// </summary>
    private static TalbelixAssemblyData BuildAssemblyData(
        CommonTrussAssemblyPayload payload,
        Guid assemblyId,
        TalbelixAssemblyData? existing)
    {
        var parameters = existing is null
            ? new Dictionary<string, JsonElement>(
                StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, JsonElement>(
                existing.Parameters,
                StringComparer.OrdinalIgnoreCase);

        // Because the dictionary ignores case, this assignment also replaces an entry stored as,
        // for example, "CommonTruss".
        parameters["commonTruss"] =
            JsonSerializer.SerializeToElement(payload, BriroLorPlugIn.JsonOptions);

        return new TalbelixAssemblyData
        {
            SchemaVersion = existing?.SchemaVersion ?? ProductInfo.AssemblySchemaVersion,
            GeneratorVersion = ProductInfo.Version,
            AssemblyId = assemblyId,
            AssemblyType = existing?.AssemblyType ?? "TRUSS_ASSEMBLY",
            TrussFamily = "COMMON",
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Parameters = parameters,
            ExtensionData = existing?.ExtensionData,
        };
    }

    /// <summary>
    /// Both conversions copy the coordinates component by component, with no scaling or axis
    /// change.
    /// </summary>
    private static Point3d ToRhino(CommonPoint3 p) => new(p.X, p.Y, p.Z);

    private static CommonPoint3 ToCommon(Point3d p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Averages each coordinate; for example, (0,0,0) and (2,4,6) give (1,2,3).
    /// </summary>
    private static Point3d Mid(Point3d a, Point3d b) =>
        new((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
}
