/*
 * Groups a QuadHoweGeometry with its Rhino geometry objects, instance transform, and definition
 * and assembly names in one record.
 */
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;
using System.Collections.Generic;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record QuadHoweRhinoBuild(
    QuadHoweGeometry QuadHowe,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
