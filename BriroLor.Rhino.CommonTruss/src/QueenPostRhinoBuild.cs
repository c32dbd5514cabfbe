/*
 * Positional record that carries a QueenPostGeometry together with Rhino geometry, an instance
 * Transform, and definition and assembly name strings.
 */
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record QueenPostRhinoBuild(
    QueenPostGeometry Queen,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
