using System.Collections.Generic;
using Rhino.Geometry;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Pure build artifacts — no Rhino doc mutation.
/// </summary>
internal sealed record ModFanRhinoBuild(
    ModFanGeometry ModFan,
    IReadOnlyList<GeometryBase> Geometry,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
