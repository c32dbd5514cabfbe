/*
 * Declares immutable gutter geometry types: a point in the X–Z plane, a route point in the X–Y
 * plane, and a profile spec record.
 */
namespace BriroLor.Core.CommonTruss;

public readonly record struct CommonTrussGutterPoint2(double X, double Z);

public readonly record struct CommonTrussGutterRoutePoint2(double X, double Y);

/// <summary>
/// Every property is required, so an object initializer that omits any of them does not compile.
/// </summary>
public sealed record CommonTrussGutterProfileSpec
{
    public required string Style { get; init; }

    public required string Side { get; init; }

    public required double AnchorXInches { get; init; }

    public required double AnchorZInches { get; init; }

    public required double AInches { get; init; }

    public required double BInches { get; init; }

    public required double CInches { get; init; }

    public required double DInches { get; init; }

    public required double EInches { get; init; }

    public required double RadiusInches { get; init; }

    public required double GutterDepthInches { get; init; }

    public required double GutterWidthInches { get; init; }
}
