/*
 * Groups a QuadFinkGeometry with its Rhino geometry objects, instance transform, and definition
 * and assembly names in one record.
 */
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;
using System.Collections.Generic;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record QuadFinkRhinoBuild(
    QuadFinkGeometry QuadFink,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
