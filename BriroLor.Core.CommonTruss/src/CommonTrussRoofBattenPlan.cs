/*
 * Immutable description of a roof batten layout: option flags, batten and counter cross-section
 * sizes and spacing in inches, and the solids to build. Every property is required, so each object
 * initializer must set them all.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofBattenPlan
{
    public const string Units = "INCHES";
    /// <summary>
    /// Labels the plan's coordinates as taken before assembly correction.
    /// </summary>
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool AdvancedEnabled { get; init; }
    public required bool Enabled { get; init; }
    public required string BattenType { get; init; }
    public required bool CounterEnabled { get; init; }
    /// <summary>
    /// Requested and effective peak flags are separate properties, so they can hold different
    /// values.
    /// </summary>
    public required bool PeakRequested { get; init; }
    public required bool PeakEffective { get; init; }
    public required bool PeakToEave { get; init; }
    public required double BattenHeightInches { get; init; }
    public required double BattenWidthInches { get; init; }
    public required double BattenSpacingInches { get; init; }
    public required double CounterHeightInches { get; init; }
    public required double CounterWidthInches { get; init; }
    public required double CoveringSupportOffsetInches { get; init; }
    public required IReadOnlyList<CommonTrussRoofBattenSolidSpec> Solids { get; init; }
}
