/*
 * Carries one roof return plan as an immutable record: a flag, type strings, a pitch, angles in
 * radians, lengths in inches, and a list of framing solid specs. Every property is required and
 * init-only, so a caller must set all of them in a single object initializer and cannot change
 * them afterwards.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofReturnPlan
{
    /// <summary>
    /// Every property whose name ends in Inches is in this unit; these constants are compile-time
    /// values shared by all plans rather than stored per instance.
    /// </summary>
    public const string Units = "INCHES";

    public const string CoordinateConvention =
        "X=SPAN,Y=BUILDING,Z=ELEVATION";

    /// <summary>
    /// Labels the coordinates held here as stated before any assembly correction.
    /// </summary>
    public const string CoordinateState =
        "PRE_ASSEMBLY_CORRECTION";

    public required bool Enabled { get; init; }

    public required string ReturnType { get; init; }

    public required double PitchX12 { get; init; }

    public required double Phi3Radians { get; init; }

    public required double PhiHip2Radians { get; init; }

    public required double ExtensionInches { get; init; }

    public required double LengthInches { get; init; }

    public required double MinimumLengthInches { get; init; }

    public required double ReturnExt2Inches { get; init; }

    public required double ReturnExtHipInches { get; init; }

    public required double PhiHipRadians { get; init; }

    public required double ZetaRadians { get; init; }

    public required double Tcy4ModInches { get; init; }

    public required double Tcy4RModInches { get; init; }

    public required double ReturnExt2ModInches { get; init; }

    public required double ABarInches { get; init; }

    public required double HipOffsetXInches { get; init; }

    public required double BBarInches { get; init; }

    public required double EBarInches { get; init; }

    public required double FBarInches { get; init; }

    public required string FasciaType { get; init; }

    public required double FasciaWidthInches { get; init; }

    public required double FasciaDepthInches { get; init; }

    public required double Fy1LeftInches { get; init; }

    public required double Fy2LeftInches { get; init; }

    public required double Fy1RightInches { get; init; }

    public required double Fy2RightInches { get; init; }

    public required double LeftCommonXInches { get; init; }

    public required double RightCommonXInches { get; init; }

    public required double FullSpacingSourceLengthInches { get; init; }

    public required double FullActualBoundarySpanInches { get; init; }

    public required bool MainRoofRequiresShaping { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two plans with equal values but separate
    /// list instances are not equal.
    /// </summary>
    public required IReadOnlyList<CommonTrussRoofReturnSolidSpec> FramingSolids
    { get; init; }
}
