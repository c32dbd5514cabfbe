/*
 * Immutable record that bundles the core Howe geometry with its Rhino geometry list, instance
 * transform, definition name and assembly name.
 */
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record HoweRhinoBuild(
    Core.CommonTruss.HoweGeometry Howe,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
