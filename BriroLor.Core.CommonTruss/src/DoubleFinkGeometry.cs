
/*
 * Holds a truss's computed dimensions and member profiles as init-only values that must all be set
 * when the object is created, except the two optional depths. It also finds a member by name and
 * computes a gable from the stored outer geometry.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class DoubleFinkGeometry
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
    /// Unlike the required properties, these two may be left unset, in which case they stay null.
    /// </summary>
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    /// <summary>
    /// Names must match exactly, including case. If names repeat, the first match is returned, and
    /// First throws InvalidOperationException when no name matches.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) =>
        NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Only the caller's parameters vary between calls; the stored SharedOuterGeometry is always
    /// the geometry passed in.
    /// </summary>
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters) =>
        CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}
