/*
 * Holds a solved Quad Howe truss as init-only dimensions plus its member outlines. It can look up
 * a member by exact name or pass the shared outer geometry on to the gable calculator.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Read-only solved Quad Howe geometry.
/// </summary>
public sealed class QuadHoweGeometry
{
    public required string HeelType { get; init; }
    public required CommonTrussHeelPlan HeelPlan { get; init; }
    public required double SpanInches { get; init; }
    public required double PitchX12 { get; init; }
    public required double PhiRadians { get; init; }
    public required double ButtCutInches { get; init; }
    public required double HeelHeightInches { get; init; }
    public required double ScarfTotalInches { get; init; }
    public required double BottomChordTopInches { get; init; }
    public required double PeakXInches { get; init; }
    public required double PeakZInches { get; init; }
    public required double WebDepthInches { get; init; }
    public required double BottomChordDepthInches { get; init; }
    /// <summary>
    /// Optional depth; QuadHoweMetalPlateCalculator throws for slider heel types when
    /// SliderDepthInches is null.
    /// </summary>
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    public CommonTrussMemberProfile Member(string name)
    {
        // The match is ordinal and case-sensitive, so "tcl" does not find "TCL"; LINQ First throws
        // InvalidOperationException when no member matches.
        return NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
    }

    /// <summary>Generic, read-only use of the shared Common/Queen-Post gable solver for this geometry.</summary>
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters)
    {
        // Only the shared outer geometry and the given parameters reach the gable solver; the Quad
        // Howe web members in NormalMembers play no part in the gable result.
        return CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
    }
}
