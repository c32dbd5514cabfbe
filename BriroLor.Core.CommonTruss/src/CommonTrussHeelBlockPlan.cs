/*
 * Immutable records describe a heel block plan: switches and hole settings, plus lists of solid
 * blocks, panel members and panel plates. Every property is `required` with `init`, so each one
 * must be set when the record is created and cannot change afterwards.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussHeelBlockPlan
{
    /// <summary>
    /// As a `const`, this is not an instance property, so System.Text.Json will not write it when a
    /// plan is serialized.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool AdvancedEnabled { get; init; }
    public required bool Enabled { get; init; }
    public required string Orientation { get; init; }
    public required bool ManufacturedPanels { get; init; }
    public required bool HolesEnabled { get; init; }
    public required double HoleDiameterInches { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two plans with equal contents in
    /// separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<CommonTrussHeelBlockSolidSpec> Blocks { get; init; }
    public required IReadOnlyList<CommonTrussHeelPanelMemberSpec> PanelMembers { get; init; }
    public required IReadOnlyList<CommonTrussHeelPanelPlateSpec> PanelPlates { get; init; }
}

public sealed record CommonTrussHeelPanelMemberSpec
{
    public required string Name { get; init; }
    public required string PanelName { get; init; }
    public required string MemberName { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
    public required int PanelIndex { get; init; }
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    /// <summary>
    /// The X bounds are stored separately from `Profile`, and nothing here checks that they match
    /// the profile's extent.
    /// </summary>
    public required double XMinInches { get; init; }
    public required double XMaxInches { get; init; }
    public required double GrainAngleRadians { get; init; }
}

public sealed record CommonTrussHeelPanelPlateSpec
{
    public required string Name { get; init; }
    public required string PanelName { get; init; }
    public required string PlateName { get; init; }
    public required string Face { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
    public required int PanelIndex { get; init; }
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    public required double XMinInches { get; init; }
    public required double XMaxInches { get; init; }
}
