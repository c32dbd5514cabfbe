/*
 * Groups a TripleFinkGeometry with Rhino geometry, an instance transform and two names into one
 * immutable value.
 */
using Rhino.Geometry;
using BriroLor.Core.CommonTruss;
using System.Collections.Generic;

namespace BriroLor.Rhino.CommonTruss
{
    /// <summary>
    /// Record equality compares all five members, and compares the geometry list by reference, not
    /// by contents.
    /// </summary>
    internal sealed record TripleFinkRhinoBuild(
        TripleFinkGeometry TripleFink,
        IReadOnlyList<GeometryBase> Geometry,
        Transform InstanceTransform,
        string DefinitionName,
        string AssemblyName);
}
