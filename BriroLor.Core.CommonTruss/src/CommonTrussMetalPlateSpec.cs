namespace BriroLor.Core.CommonTruss;

/// <summary>
/// One metal connector plate on a truss face, in the truss plane (X along the span, Z up). The
/// centre and size are in inches; the rotation turns the plate about its centre, in radians.
/// </summary>
public sealed record CommonTrussMetalPlateSpec(
    string Name,
    double CenterXInches,
    double CenterZInches,
    double WidthInches,
    double HeightInches,
    double RotationRadians);
