/*
 * Immutable record that bundles the core king-post geometry with its Rhino geometry list, instance
 * transform, definition name and assembly name.
 */
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record KingPostRhinoBuild(
    Core.CommonTruss.KingPostGeometry King,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
