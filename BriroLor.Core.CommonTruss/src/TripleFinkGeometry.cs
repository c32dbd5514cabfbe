/*
 * Holds the computed dimensions of one Triple Fink truss as init-only values, along with its
 * member profiles and its shared outer outline. Member looks up a profile by name.
 * CalculateSharedGable passes the stored outer geometry, together with the caller's parameters, to
 * CommonTrussGableCalculator.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class TripleFinkGeometry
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
    /// The name match is ordinal and case-sensitive, and the first match wins if names repeat.
    /// First throws InvalidOperationException when no profile matches.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) => NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters) => CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}
