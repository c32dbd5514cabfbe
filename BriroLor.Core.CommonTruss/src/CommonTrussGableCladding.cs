/*
 * Immutable data records describe gable exterior siding: a plan holds plan-wide siding settings
 * plus a list of panel specs, and each spec carries one panel's polygon profile, depth range,
 * thickness, material and offsets. All values are in inches and are marked as coordinates before
 * assembly correction.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// One exact panel profile produced by gable exterior siding. The profile is a polygon in the source XZ plane; the extruder remains generic.
/// </summary>
public sealed record CommonTrussGableCladdingPanelSpec
{
    /// <summary>
    /// Every property is required and init-only, so an object initializer must set each one and
    /// none can change afterward.
    /// </summary>
    public required string Name { get; init; }
    public required string Location { get; init; }
    public required string Axis { get; init; }
    /// <summary>Polygon as x=overhang/span and z=terminal gable depth plane.</summary>
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    /// <summary>
    /// Paired with DepthMaxInches as the panel's depth range; the record enforces no ordering
    /// between the two.
    /// </summary>
    public required double DepthMinInches { get; init; }
    public required double DepthMaxInches { get; init; }
    public required string ExteriorFace { get; init; }
    public required double ThicknessInches { get; init; }
    public required string MaterialId { get; init; }
    public required double MaterialVerticalOffsetInches { get; init; }
    public required double MaterialHorizontalOffsetInches { get; init; }
}

/// <summary>Temporary pre-correction gable siding panels.</summary>
public sealed record CommonTrussGableCladdingPlan
{
    /// <summary>
    /// Every Inches-suffixed value in the plan and its panels uses these units.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool AdvancedEnabled { get; init; }
    public required bool Enabled { get; init; }
    public required bool RaisedHeel { get; init; }
    public required string HeelType { get; init; }
    public required double ButtCutInches { get; init; }
    public required string GableMode { get; init; }
    public required string MaterialId { get; init; }
    public required double ThicknessInches { get; init; }
    public required double GapInches { get; init; }
    public required double TopOffsetInches { get; init; }
    public required double BottomOffsetInches { get; init; }
    public required double MaterialVerticalOffsetInches { get; init; }
    public required double MaterialHorizontalOffsetInches { get; init; }
    public required double WallLayerOffsetInches { get; init; }
    /// <summary>
    /// Each panel carries its own material, thickness and offsets, separate from the plan-level
    /// values.
    /// </summary>
    public required IReadOnlyList<CommonTrussGableCladdingPanelSpec> Panels { get; init; }
}
