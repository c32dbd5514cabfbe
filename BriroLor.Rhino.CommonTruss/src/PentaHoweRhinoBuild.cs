/*
 * Immutable record that carries one truss's core geometry with its Rhino objects, placement
 * transform and two names.
 */
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Record equality compares the Geometry list by reference, not element by element.
/// </summary>
internal sealed record PentaHoweRhinoBuild(
    PentaHoweGeometry PentaHowe,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
