/*
 * Pairs Rhino Brep geometry with a common truss gable cladding panel spec, as one immutable
 * record.
 */
#nullable enable

using global::Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record CommonTrussGableCladdingRhinoLeaf(Brep Geometry, BriroLor.Core.CommonTruss.CommonTrussGableCladdingPanelSpec Spec);
