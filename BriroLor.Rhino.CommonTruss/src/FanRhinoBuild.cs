/*
 * Holds a FanGeometry with Rhino geometry, a Transform and two name strings.
 */
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Positional properties are init-only, so each field is set once at construction.
/// </summary>
internal sealed record FanRhinoBuild(
    FanGeometry Fan,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
