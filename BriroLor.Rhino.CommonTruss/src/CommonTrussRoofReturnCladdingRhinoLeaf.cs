using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

// Rhino geometry wrapper used in laid-out roof assemblies (the return cladding solid).
// Pairs the engine sidecar with the Rhino Brep materialized from Spec so a single
// assembly member can hold both.
internal sealed record CommonTrussRoofReturnCladdingRhinoLeaf(Brep Geometry, CommonTrussRoofReturnCladdingSolidSpec Spec);
