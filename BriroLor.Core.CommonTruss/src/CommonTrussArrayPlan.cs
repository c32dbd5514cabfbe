/*
 * Holds one laid-out common truss array as an immutable record, compared by value.
 */
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Record equality compares the two lists by reference, so plans with equal contents but separate
/// lists differ.
/// </summary>
public sealed record CommonTrussArrayPlan(
    double ArrayLengthInches,
    double SpacingInches,
    double PlyInches,
    string GableMode,
    int TrussCount,
    bool UsesRemovalArray,
    IReadOnlyList<int> RemovedTrussNumbers,
    IReadOnlyList<CommonTrussStation> Stations);
