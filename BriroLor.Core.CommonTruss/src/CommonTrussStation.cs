/*
 * Describes one named truss station by its inch position, geometry kind and optional truss number.
 */
namespace BriroLor.Core.CommonTruss;

public sealed record CommonTrussStation(
    string Name,
    double StationInches,
    string GeometryKind,
    int? TrussNumber = null);
