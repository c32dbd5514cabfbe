namespace BriroLor.Core.CommonTruss;

/// <summary>
/// A fascia/soffit point in inches (X = span, Y = building, Z = elevation).
/// </summary>
public readonly record struct CommonTrussSoffitPoint3(double X, double Y, double Z);

/// <summary>
/// A fascia/soffit extrusion vector in inches.
/// </summary>
public readonly record struct CommonTrussSoffitVector3(double X, double Y, double Z);

/// <summary>
/// One finish-fascia or soffit board: a planar polygon (not closed by a repeated point) swept
/// along Extrusion.
/// </summary>
public sealed record CommonTrussSoffitLeafSpec
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required IReadOnlyList<CommonTrussSoffitPoint3> BasePolygon { get; init; }
    public required CommonTrussSoffitVector3 Extrusion { get; init; }
    public string? MaterialId { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
}

/// <summary>
/// Finish-fascia and soffit boards to build. An inactive plan has no leaves; DeferredForRoofReturn
/// marks a plan left to the roof-return path.
/// </summary>
public sealed record CommonTrussSoffitPlan
{
    public required bool Active { get; init; }
    public required bool DeferredForRoofReturn { get; init; }
    public required bool FinishFasciaEnabled { get; init; }
    public required bool SoffitEnabled { get; init; }
    public required string SoffitType { get; init; }
    public required string FinishFasciaMaterialId { get; init; }
    public required string SoffitMaterialId { get; init; }
    public required IReadOnlyList<CommonTrussSoffitLeafSpec> Leaves { get; init; }
}
