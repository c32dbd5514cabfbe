/*
 * Immutable record that pairs a Rhino Brep with a roof batten solid spec from the core library.
 */
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record CommonTrussRoofBattenRhinoLeaf(
    Brep Geometry,
    CommonTrussRoofBattenSolidSpec Spec);
