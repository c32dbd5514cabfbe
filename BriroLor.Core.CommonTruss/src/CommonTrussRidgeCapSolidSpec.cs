/*
 * Immutable record holding one ridge cap solid's profile, extents, dimensions, material and angle;
 * every property is required and init-only, so initializers must set all of them.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRidgeCapSolidSpec
{
    public required string Name { get; init; }

    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }

    public required double YMinInches { get; init; }

    public required double YMaxInches { get; init; }

    public required double WidthInches { get; init; }

    public required double ThicknessInches { get; init; }

    public required double SupportOffsetInches { get; init; }

    public required double RoofCladdingThicknessInches { get; init; }

    public required string MaterialId { get; init; }

    /// <summary>
    /// The angle is stored in radians, not degrees.
    /// </summary>
    public required double PhiRadians { get; init; }
}
