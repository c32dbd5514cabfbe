/*
 * Describes one sheathing solid: a four-corner profile from lower and upper eave to upper and
 * lower ridge, its outward normal, front and back Y extents, thickness and material.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofSheathingSolidSpec
{
    public required string Name { get; init; }
    public required string Side { get; init; }
    public required CommonTrussPoint2 LowerEave { get; init; }
    public required CommonTrussPoint2 UpperEave { get; init; }
    public required CommonTrussPoint2 UpperRidge { get; init; }
    public required CommonTrussPoint2 LowerRidge { get; init; }
    public required CommonTrussRoofVector2 OutwardNormal { get; init; }
    public required double FrontYInches { get; init; }
    public required double BackYInches { get; init; }
    public required double ThicknessInches { get; init; }
    public required string MaterialId { get; init; }
}
