/*
 * Holds a finished King Post result: the shared dimensions, the heel plan, the member outlines and
 * the outer geometry, all set once through init properties. The wedge and slider depths stay null
 * unless that heel supplied them.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class KingPostGeometry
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

    public CommonTrussMemberProfile Member(string name)
    {
        // Exact, case-sensitive name match; First throws InvalidOperationException if no member
        // has that name.
        return NormalMembers.First(member => string.Equals(
            member.Name,
            name,
            StringComparison.Ordinal));
    }

    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters)
    {
        // Gable work reuses the stored outer geometry instead of recomputing it from the
        // parameters.
        return CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
    }
}
