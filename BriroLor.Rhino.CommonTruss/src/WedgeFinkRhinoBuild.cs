using System.Collections.Generic;
using global::Rhino;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Immutable handoff between Rhino-agnostic Fink geometry and Rhino document insertion.
/// </summary>
/// <param name="Fink">Fink wedge truss data.</param>
/// <param name="Geometry">Rhino geometry pieces to insert.</param>
/// <param name="Attributes">Object attributes for the geometry pieces.</param>
/// <param name="InstanceTransform">Placement of the definition in model space.</param>
/// <param name="DefinitionName">Name of the definition.</param>
/// <param name="AssemblyName">Assembly name.</param>
internal sealed record WedgeFinkRhinoBuild(
    FinkWedgeGeometry Fink,
    IReadOnlyList<GeometryBase> Geometry,
    IReadOnlyList<ObjectAttributes> Attributes,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
