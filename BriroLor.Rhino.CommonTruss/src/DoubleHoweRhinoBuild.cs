/*
 * Bundles a DoubleHoweGeometry with Rhino geometry, a Transform and two name strings.
 */
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Record equality compares Geometry by list reference, not by its contents.
/// </summary>
internal sealed record DoubleHoweRhinoBuild(
    DoubleHoweGeometry DoubleHowe,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
