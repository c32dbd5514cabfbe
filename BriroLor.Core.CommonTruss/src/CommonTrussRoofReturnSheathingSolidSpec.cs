/*
 * Immutable record holding the labels, material id, base points and three vectors that describe
 * one sheathing solid.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// All nine properties are required and init-only, so an object initializer must set each one and
/// none can change afterwards.
/// </summary>
public sealed record CommonTrussRoofReturnSheathingSolidSpec
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
    public required string MaterialId { get; init; }
    /// <summary>
    /// Nothing here checks the count or order of these points.
    /// </summary>
    public required IReadOnlyList<CommonTrussRoofReturnPoint3> Base { get; init; }
    public required CommonTrussRoofReturnVector3 Extrusion { get; init; }
    public required CommonTrussRoofReturnVector3 SlopeAxis { get; init; }
    public required CommonTrussRoofReturnVector3 TransverseAxis { get; init; }
}
