namespace BriroLor.Core.CommonTruss;

/// <summary>
/// One roof-return framing member: a planar base outline swept along Extrusion. GrainAxis is the
/// unit lumber grain direction; CollectionRole names the layer group the member belongs to.
/// </summary>
public sealed record CommonTrussRoofReturnSolidSpec
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
    public required string CollectionRole { get; init; }
    /// <summary>
    /// Record equality compares this list by reference.
    /// </summary>
    public required IReadOnlyList<CommonTrussRoofReturnPoint3> Base { get; init; }
    public required CommonTrussRoofReturnVector3 Extrusion { get; init; }
    public required CommonTrussRoofReturnVector3 GrainAxis { get; init; }
}
