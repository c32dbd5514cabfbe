/*
 * Immutable records for a gable sheathing plan, in which a plan holds shared settings and a list
 * of panel specs, each with a 2D profile, a depth range, a face, a thickness and a material.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Every property is required and init-only, so each panel must be fully set in its object
/// initializer.
/// </summary>
public sealed record CommonTrussGableSheathingPanelSpec
{
    public required string Name { get; init; }
    public required string Location { get; init; }
    public required int Layer { get; init; }
    public required string Axis { get; init; }
    public required IReadOnlyList<CommonTrussPoint2> Profile { get; init; }
    public required double DepthMinInches { get; init; }
    public required double DepthMaxInches { get; init; }
    public required string ExteriorFace { get; init; }
    public required double ThicknessInches { get; init; }
    public required string MaterialId { get; init; }
}

public sealed record CommonTrussGableSheathingPlan
{
    /// <summary>
    /// These constants belong to the type rather than to each instance, so they are the same for
    /// every plan and take no part in record equality.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool AdvancedEnabled { get; init; }
    public required bool PrimaryEnabled { get; init; }
    public required bool SecondaryEnabled { get; init; }
    public required bool RaisedHeel { get; init; }
    public required string HeelType { get; init; }
    public required double ButtCutInches { get; init; }
    public required string GableMode { get; init; }
    public required string PrimaryMaterialId { get; init; }
    public required string SecondaryMaterialId { get; init; }
    public required double PrimaryThicknessInches { get; init; }
    public required double SecondaryThicknessInches { get; init; }
    public required double TopOffsetInches { get; init; }
    public required double BottomOffsetInches { get; init; }
    /// <summary>
    /// Record equality compares this list, like Profile, by reference, so two plans whose panels
    /// match but sit in separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<CommonTrussGableSheathingPanelSpec> Panels { get; init; }
}
