/*
 * Immutable X and Z coordinate pair with value equality.
 */
namespace BriroLor.Core.CommonTruss;

public readonly record struct CommonTrussRoofVector2(double X, double Z);
