/*
 * Holds one Howe truss layout: its heel type and plan, span and pitch, the computed chord, peak
 * and depth dimensions, the member profiles and the outer outline used for the gable. Member looks
 * up a profile by name, and CalculateSharedGable passes SharedOuterGeometry and the caller's
 * parameters to CommonTrussGableCalculator.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class HoweGeometry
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
        // The match is ordinal, so it is case-sensitive. If names repeat, the first profile in
        // list order wins. First throws InvalidOperationException when no profile has the name.
        return NormalMembers.First(member =>
            string.Equals(member.Name, name, StringComparison.Ordinal));
    }

    public CommonTrussGableGeometry CalculateSharedGable(
        CommonTrussParameters parameters)
    {
        return CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
    }
}
