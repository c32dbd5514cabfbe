/*
 * Immutable records describe ceiling insulation for a common truss: a plan with type, material,
 * depth and heel height owns a list of solids, each with a 2D profile and vertical bounds.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussCeilingInsulationSolidSpec
{
    public required string Name { get; init; }
    public required string InsulationType { get; init; }
    public required string MaterialId { get; init; }
    public required string BayRole { get; init; }
    public required IReadOnlyList<CommonTrussCeilingInsulationPoint2> Profile { get; init; }
    public required double YMinInches { get; init; }
    public required double YMaxInches { get; init; }
}

public sealed record CommonTrussCeilingInsulationPlan
{
    public required bool Enabled { get; init; }
    public required string InsulationType { get; init; }
    public required string MaterialId { get; init; }
    public required double DepthInches { get; init; }
    public required double HeelHeightInches { get; init; }
    /// <summary>
    /// Nothing here checks that each solid's type or material matches the plan's, or that the list
    /// is non-empty.
    /// </summary>
    public required IReadOnlyList<CommonTrussCeilingInsulationSolidSpec> Solids { get; init; }
}
