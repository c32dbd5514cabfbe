/*
 * Holds the computed dimensions of one queen post truss, in inches and radians, as init-only
 * values that callers must set, except the optional wedge and slider depths. Member looks up a
 * profile by name, and CalculateSharedGable passes the shared outer geometry, with the caller's
 * parameters, to the gable calculator.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class QueenPostGeometry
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
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    /// <summary>
    /// Names match ordinally and case-sensitively; with duplicate names the first in list order
    /// wins, and an unknown name makes First throw InvalidOperationException.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) => NormalMembers.First(member =>
        string.Equals(member.Name, name, StringComparison.Ordinal));

    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters) =>
        CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}
