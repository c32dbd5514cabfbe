namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Native actual-cladding solid contract using truss-local X/Y coordinates in CR3D units (5.4).
/// The profile spans X=0 at the ridge to the eave or rake projection and Y between bottom chord bounds.
/// </summary>
public sealed record CommonTrussRoofCladdingSolidSpec
{
    /// <summary>Element name such as DM_DG_RD_01_BA.</summary>
    public required string Name { get; init; }
    /// <summary>BA (front/back) or RD (left/right roof side).</summary>
    public required string Side { get; init; }
    /// <summary>Ordered profile points in the truss-local XY plane.</summary>
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    /// <summary>Lower truss-local Y bound.</summary>
    public required double YMinInches { get; init; }
    /// <summary>Upper truss-local Y bound.</summary>
    public required double YMaxInches { get; init; }
    /// <summary>Finished normal thickness.</summary>
    public required double ThicknessInches { get; init; }
    /// <summary>Legacy normal support offset captured by 5.2.</summary>
    public required double SupportOffsetInches { get; init; }
    /// <summary>Outward-normal extension captured by 5.2.</summary>
    public required double ExtensionInches { get; init; }
    /// <summary>Stored finish-material id such as DG or FABRAL_5V_AB.</summary>
    public required string MaterialId { get; init; }
    /// <summary>Truss-local roof tangent from the front ridge apex to the left or right eave.</summary>
    public required CommonTrussRoofVector2 RoofTangent { get; init; }
    /// <summary>Truss-local outward normal for this cladding plane.</summary>
    public required CommonTrussRoofVector2 OutwardNormal { get; init; }
}
