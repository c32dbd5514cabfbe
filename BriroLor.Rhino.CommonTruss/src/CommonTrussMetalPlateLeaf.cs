using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// One generated common truss plate with its side and object name.
/// </summary>
internal sealed record CommonTrussMetalPlateLeaf(
    CommonTrussMetalPlateSpec Spec,
    string SideSuffix,
    string Side,
    GeometryBase Geometry,
    string ObjectName);
