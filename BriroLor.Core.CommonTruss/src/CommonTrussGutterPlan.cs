namespace BriroLor.Core.CommonTruss;

/// <summary>
/// One eave gutter: its cross-section swept along the building from YMinInches to YMaxInches, or
/// along Route when the gutter wraps a roof return (an empty Route means a straight run).
/// </summary>
public sealed record CommonTrussGutterSolidSpec
{
    public required string Name { get; init; }
    public required string Side { get; init; }
    public required CommonTrussGutterProfileSpec Profile { get; init; }
    public required double YMinInches { get; init; }
    public required double YMaxInches { get; init; }
    public required IReadOnlyList<CommonTrussGutterRoutePoint2> Route { get; init; }
}

/// <summary>
/// One downspout: its centreline in the X/Z plane at YCenterInches, with a rectangular or round
/// section. Lengths are inches; the elbow angle is in degrees.
/// </summary>
public sealed record CommonTrussDownspoutSolidSpec
{
    public required string Name { get; init; }
    public required string Side { get; init; }
    public required string End { get; init; }
    public required string SectionType { get; init; }
    public required IReadOnlyList<CommonTrussGutterPoint2> Centerline { get; init; }
    public required double YCenterInches { get; init; }
    public required double SectionDepthInches { get; init; }
    public required double SectionWidthInches { get; init; }
    public required double DiameterInches { get; init; }
    public required double ElbowAngleDegrees { get; init; }
}

/// <summary>
/// Gutters and downspouts to build, in inches. A disabled plan has no solids.
/// </summary>
public sealed record CommonTrussGutterPlan
{
    public required bool Enabled { get; init; }
    public required bool DeferredForRoofReturn { get; init; }
    public required string Style { get; init; }
    public required string MaterialHex { get; init; }
    public required double ExtensionInches { get; init; }
    public required double VerticalOffsetInches { get; init; }
    public required IReadOnlyList<CommonTrussGutterSolidSpec> Gutters { get; init; }
    public required IReadOnlyList<CommonTrussDownspoutSolidSpec> Downspouts { get; init; }
}
