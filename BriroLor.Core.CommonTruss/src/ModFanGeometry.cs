/*
 * Holds the fixed dimensions of a Mod Fan truss in inches, and its chord angle in radians. It also
 * holds the member profiles and an outer outline that is shared with the gable calculation. Member
 * returns the profile whose name matches exactly, and CalculateSharedGable passes that outline,
 * with the caller's parameters, to the gable calculator.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class ModFanGeometry
{
    public required string HeelType { get; init; }
    public required CommonTrussHeelPlan HeelPlan { get; init; }
    public required double SpanInches { get; init; }
    public required double PitchX12 { get; init; }
    /// <summary>
    /// The metal plate calculator uses this angle as the chord slope, so tan(phi) is the rise per
    /// inch of run.
    /// </summary>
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
    /// These two depths are optional; the plate calculator throws for slider heels when
    /// SliderDepthInches is null.
    /// </summary>
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    /// <summary>
    /// The match is case-sensitive, and First throws InvalidOperationException when no member has
    /// the name.
    /// </summary>
    public CommonTrussMemberProfile Member(string name)
        => NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters)
        => CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}
