/*
 * Immutable point with X and Z coordinates; equality compares both values.
 */
namespace BriroLor.Core.CommonTruss;

public readonly record struct CommonTrussPoint2(double X, double Z)
{
    /// <summary>
    /// Replaces the generated positional property and is initialized from the constructor
    /// parameter.
    /// </summary>
    public double X { get; init; } = X;
    public double Z { get; init; } = Z;
}
