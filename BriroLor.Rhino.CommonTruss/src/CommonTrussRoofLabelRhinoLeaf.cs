using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

// Rhino geometry wrapper used in laid-out roof assemblies (a roof identification label).
// Pairs the engine sidecar with the Rhino TextEntity materialized from Spec so a single
// assembly member can hold both.
internal sealed record CommonTrussRoofLabelRhinoLeaf(CommonTrussRoofLabelSpec Spec, TextEntity Geometry);
