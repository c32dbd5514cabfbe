/*
 * Carries a FinkVerticalGeometry together with its Rhino geometry, object attributes, instance
 * transform, definition name and assembly name as one immutable record.
 */
using System.Collections.Generic;
using BriroLor.Core;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime.InProcess;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Record equality compares Geometry and Attributes by list reference, so equal contents in
/// separate lists do not make two builds equal.
/// </summary>
internal sealed record VerticalFinkRhinoBuild(
    FinkVerticalGeometry Fink,
    IReadOnlyList<GeometryBase> Geometry,
    IReadOnlyList<ObjectAttributes> Attributes,
    Transform InstanceTransform,
    string DefinitionName,
    string AssemblyName);
