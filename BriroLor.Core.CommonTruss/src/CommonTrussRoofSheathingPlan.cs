/*
 * Holds a roof sheathing plan as init-only values: two enable flags, thickness, material id, front
 * and back Y positions, and the solid specs to build.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofSheathingPlan
{
    /// <summary>
    /// Every length in this record is in inches.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool AdvancedEnabled { get; init; }
    public required bool Enabled { get; init; }
    public required double ThicknessInches { get; init; }
    public required string MaterialId { get; init; }
    public required double FrontYInches { get; init; }
    public required double BackYInches { get; init; }
    public required IReadOnlyList<CommonTrussRoofSheathingSolidSpec> Solids { get; init; }
}
