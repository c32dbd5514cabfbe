namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Native actual-cladding solid contract in inches. The profile lies in the truss-local X/Z plane
/// and runs from the (extended) eave to the ridge; YMin/YMax bound it along the building.
/// </summary>
public sealed record CommonTrussRoofCladdingSolidSpec
{
    /// <summary>Element name such as CLADDING_LEFT.</summary>
    public required string Name { get; init; }
    /// <summary>LEFT or RIGHT roof side.</summary>
    public required string Side { get; init; }
    /// <summary>Ordered profile points in the truss-local X/Z plane.</summary>
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    /// <summary>Lower truss-local Y bound.</summary>
    public required double YMinInches { get; init; }
    /// <summary>Upper truss-local Y bound.</summary>
    public required double YMaxInches { get; init; }
    /// <summary>Finished normal thickness.</summary>
    public required double ThicknessInches { get; init; }
    /// <summary>Support offset along the outward normal.</summary>
    public required double SupportOffsetInches { get; init; }
    /// <summary>Outward extension of the eave edge along the slope.</summary>
    public required double ExtensionInches { get; init; }
    /// <summary>Stored finish-material id such as DG or FABRAL_5V_AB.</summary>
    public required string MaterialId { get; init; }
    /// <summary>Truss-local unit roof tangent pointing up-slope from the eave toward the ridge.</summary>
    public required CommonTrussRoofVector2 RoofTangent { get; init; }
    /// <summary>Truss-local outward normal for this cladding plane.</summary>
    public required CommonTrussRoofVector2 OutwardNormal { get; init; }
}
