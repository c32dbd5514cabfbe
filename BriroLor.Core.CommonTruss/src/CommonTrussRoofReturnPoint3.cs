namespace BriroLor.Core.CommonTruss;

/// <summary>
/// A roof-return point in inches (X = span, Y = building, Z = elevation).
/// </summary>
public readonly record struct CommonTrussRoofReturnPoint3(double X, double Y, double Z);

/// <summary>
/// A roof-return direction or extrusion in inches, in the same axes as the points.
/// </summary>
public readonly record struct CommonTrussRoofReturnVector3(double X, double Y, double Z);
