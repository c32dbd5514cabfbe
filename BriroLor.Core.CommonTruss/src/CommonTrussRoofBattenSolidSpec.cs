/*
 * An immutable description of one batten solid, holding names, side, location, a station index, a
 * 2D profile with a Y range, and grain mode and angle.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofBattenSolidSpec
{
    public required string Name { get; init; }

    public required string Kind { get; init; }

    public required string Side { get; init; }

    public required string Location { get; init; }

    public required int StationIndex { get; init; }

    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }

    public required double YMinInches { get; init; }

    public required double YMaxInches { get; init; }

    public required string GrainMode { get; init; }

    public required double GrainAngleRadians { get; init; }
}
