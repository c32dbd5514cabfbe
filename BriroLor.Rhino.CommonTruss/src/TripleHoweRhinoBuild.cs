/*
 * Carries a TripleHoweGeometry together with its Rhino geometry, instance transform, definition
 * name and assembly name as one immutable record.
 */
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime.InProcess;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Record equality compares Geometry by list reference, not by element contents.
/// </summary>
internal sealed record TripleHoweRhinoBuild(
    TripleHoweGeometry TripleHowe,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
