/*
 * Immutable records describe hurricane tie placements, each with asset, side, inch position and Z
 * rotation, grouped by a plan into normal and gable lists.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussHurricaneTieSpec(
    string Name,
    string AssetId,
    string Side,
    double XInches,
    double YInches,
    double ZInches,
    double RotationZRadians);

public sealed record CommonTrussHurricaneTiePlan(
    bool Enabled,
    string TieType,
    double TieInsetInches,
    IReadOnlyList<CommonTrussHurricaneTieSpec> NormalTies,
    IReadOnlyList<CommonTrussHurricaneTieSpec> GableTies);
