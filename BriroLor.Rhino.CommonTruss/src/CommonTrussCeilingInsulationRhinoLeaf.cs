/*
 * Record that pairs a Rhino Brep with a CommonTrussCeilingInsulationSolidSpec.
 */
using Rhino.Geometry;
using BriroLor.Core;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record CommonTrussCeilingInsulationRhinoLeaf(
    Brep Geometry,
    CommonTrussCeilingInsulationSolidSpec Spec);
