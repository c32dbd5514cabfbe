/*
 * Immutable record gathering the roof cladding flags, dimensions, Y extent, cladding solids and
 * ridge cap spec into one plan; all instance properties are required, so each plan is built in a
 * single initializer.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussRoofCladdingPlan
{
    /// <summary>
    /// Both constants are shared by every plan, labelling all lengths as inches and coordinates as
    /// being in the pre-assembly-correction state.
    /// </summary>
    public const string Units = "INCHES";
    public const string CoordinateState = "PRE_ASSEMBLY_CORRECTION";

    public required bool AdvancedEnabled { get; init; }

    public required bool Enabled { get; init; }

    public required bool DeferredForRoofReturn { get; init; }

    public required bool RidgeCapRequested { get; init; }

    public required bool RidgeCapEnabled { get; init; }

    public required string MaterialId { get; init; }

    public required double ThicknessInches { get; init; }

    public required double ExtensionInches { get; init; }

    public required double SupportOffsetInches { get; init; }

    public required double FinishFasciaOffsetInches { get; init; }

    public required double YMinInches { get; init; }

    public required double YMaxInches { get; init; }

    public required IReadOnlyList<CommonTrussRoofCladdingSolidSpec> CladdingSolids { get; init; }

    /// <summary>
    /// Must be set on every plan; null when no ridge cap is built.
    /// </summary>
    public required CommonTrussRidgeCapSolidSpec RidgeCap { get; init; }
}
