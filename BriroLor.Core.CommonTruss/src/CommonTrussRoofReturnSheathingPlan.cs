/*
 * Holds the roof-return sheathing outcome: whether it is enabled, whether the main roof needs
 * shaping, board thickness and material, and separate solid lists for the return and the main
 * roof.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofReturnSheathingPlan
{
    /// <summary>
    /// Lengths in this plan are in inches, and coordinates are taken before assembly correction.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool Enabled { get; init; }
    public required bool MainRoofRequiresShaping { get; init; }
    public required double ThicknessInches { get; init; }
    public required string MaterialId { get; init; }
    public required IReadOnlyList<CommonTrussRoofReturnSheathingSolidSpec> ReturnSolids { get; init; }
    public required IReadOnlyList<CommonTrussRoofReturnSheathingSolidSpec> MainSolids { get; init; }
}
