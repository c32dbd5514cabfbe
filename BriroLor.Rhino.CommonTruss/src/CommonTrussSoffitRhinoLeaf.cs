using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Runtime binding of a <see cref="CommonTrussSoffitLeafSpec"/> to a Rhino <see cref="Brep"/>.
/// </summary>
internal sealed record CommonTrussSoffitRhinoLeaf(CommonTrussSoffitLeafSpec Spec, Brep Geometry);
