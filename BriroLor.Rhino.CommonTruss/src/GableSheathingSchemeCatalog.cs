
/*
 * Immutable records describe a material by Id and two assets, each with a file name, U/V sizes in
 * inches and a colour.
 */
namespace BriroLor.Rhino.CommonTruss;

internal sealed record GableSheathingMaterialAsset(
    string FileName,
    double UInches,
    double VInches,
    System.Drawing.Color Color);

internal sealed record GableSheathingMaterialDefinition(
    string Id,
    GableSheathingMaterialAsset Base,
    GableSheathingMaterialAsset Exterior);
