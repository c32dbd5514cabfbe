using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>Rhino display leaf for eave gable framing; geometry and its solid spec stay together.</summary>
internal sealed record CommonTrussEaveGableFramingRhinoLeaf(Brep Geometry, CommonTrussEaveGableFramingSolidSpec Spec);
