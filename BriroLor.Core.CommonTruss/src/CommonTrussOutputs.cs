/*
 * Result records describing heel-block solids: each solid carries a 2D profile, a Y extent and a
 * list of vent holes. Each hole is given by a 3D center, an axis direction, a radius and a segment
 * count.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussHeelBlockHoleSpec(
    double CenterXInches,
    double CenterYInches,
    double CenterZInches,
    double AxisX,
    double AxisY,
    double AxisZ,
    double RadiusInches,
    int Segments);

public sealed record CommonTrussHeelBlockSolidSpec
{
    public required string Name { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
    public required int PanelIndex { get; init; }
    public required string Orientation { get; init; }
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    public required double YMinInches { get; init; }
    public required double YMaxInches { get; init; }
    public required IReadOnlyList<CommonTrussHeelBlockHoleSpec> Holes { get; init; }
}
