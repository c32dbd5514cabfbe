using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>Polysurface for a roof sheathing piece, with the spec it was built from.</summary>
internal sealed record CommonTrussRoofSheathingRhinoLeaf(
    Brep Geometry,
    CommonTrussRoofSheathingSolidSpec Spec);
