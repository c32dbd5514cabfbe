/*
 * Bundles a built double Fink truss with its Rhino geometry, instance transform, and definition
 * and assembly names.
 */
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss
{
    internal sealed record DoubleFinkRhinoBuild(
        DoubleFinkGeometry DoubleFink,
        IReadOnlyList<GeometryBase> Geometry,
        Transform InstanceTransform,
        string DefinitionName,
        string AssemblyName);
}
