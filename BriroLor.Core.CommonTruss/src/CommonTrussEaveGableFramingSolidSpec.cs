/*
 * Immutable description of one framing solid: names, kind, side, location, panel index, a 2D
 * profile with a Y range in inches, grain settings and a structural flag. Each property is
 * required when the record is constructed.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussEaveGableFramingSolidSpec
{
    public required string VisibleName { get; init; }

    public required string Kind { get; init; }

    public required string Side { get; init; }

    public required string Location { get; init; }

    public required int PanelIndex { get; init; }

    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }

    public required double YMinInches { get; init; }

    public required double YMaxInches { get; init; }

    public required string GrainMode { get; init; }

    public required double GrainAngleRadians { get; init; }

    public required bool Structural { get; init; }
}
