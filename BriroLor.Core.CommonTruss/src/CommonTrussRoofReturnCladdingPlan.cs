/*
 * Two immutable records describe roof-return cladding: a plan holds shared flags, thickness,
 * offsets and material, plus two lists of solid specs, each giving a base point list, an extrusion
 * vector and two axes.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Every property is required, so an object initializer must set each one; record equality compares
/// Base by list reference, not by its points.
/// </summary>
public sealed record CommonTrussRoofReturnCladdingSolidSpec
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Side { get; init; }
    public required string Location { get; init; }
    public required string MaterialId { get; init; }
    public required IReadOnlyList<CommonTrussRoofReturnPoint3> Base { get; init; }
    public required CommonTrussRoofReturnVector3 Extrusion { get; init; }
    public required CommonTrussRoofReturnVector3 SlopeAxis { get; init; }
    public required CommonTrussRoofReturnVector3 TransverseAxis { get; init; }
    public required double SupportOffsetInches { get; init; }
    public required double ExtensionInches { get; init; }
}

public sealed record CommonTrussRoofReturnCladdingPlan
{
    /// <summary>
    /// Const members are static, so every plan shares these values and no initializer sets them.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool Enabled { get; init; }
    public required bool MainRoofRequiresShaping { get; init; }
    public required double ThicknessInches { get; init; }
    public required double ExtensionInches { get; init; }
    public required double SupportOffsetInches { get; init; }
    public required double FinishFasciaOffsetInches { get; init; }
    public required string MaterialId { get; init; }
    /// <summary>
    /// Required only forces these lists to be assigned; an empty list still satisfies it.
    /// </summary>
    public required IReadOnlyList<CommonTrussRoofReturnCladdingSolidSpec> ReturnSolids { get; init; }
    public required IReadOnlyList<CommonTrussRoofReturnCladdingSolidSpec> MainSolids { get; init; }
}
