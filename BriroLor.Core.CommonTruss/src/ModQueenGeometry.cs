/*
 * Holds a truss's geometry as init-only values, with the required ones set when the object is
 * created. It looks up member profiles from NormalMembers by name. It also passes the stored outer
 * geometry to the gable calculator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss;

public sealed class ModQueenGeometry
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
    /// Wedge and slider depths are optional, and null means no value was supplied.
    /// </summary>
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    /// <summary>
    /// Matches names case-sensitively with ordinal comparison and returns the earliest match if
    /// names repeat; First throws InvalidOperationException when no member matches.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) =>
        NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Each call recalculates from SharedOuterGeometry and the given parameters; no result is
    /// cached.
    /// </summary>
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters)
        => CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}
