using BriroLor.Core.CommonTruss;
using RhinoBrep = global::Rhino.Geometry.Brep;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>Roof return solid paired with its <see cref="BriroLor.Core.CommonTruss.CommonTrussRoofReturnSolidSpec"/>.</summary>
internal sealed record CommonTrussRoofReturnRhinoLeaf(
    RhinoBrep Geometry,
    CommonTrussRoofReturnSolidSpec Spec);
