/*
 * Two immutable records pair a Fink truss geometry result, one for the slider variant and one for
 * the standard variant, with the Rhino geometry, object attributes, instance transform and the
 * definition and assembly names that go with it.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss
{
    /// <summary>
    /// Record equality compares the Geometry and Attributes lists by reference, not by their
    /// elements.
    /// </summary>
    internal sealed record SliderFinkRhinoBuild(FinkSliderGeometry Fink,
                                                IReadOnlyList<GeometryBase> Geometry,
                                                IReadOnlyList<ObjectAttributes> Attributes,
                                                Transform InstanceTransform,
                                                string DefinitionName,
                                                string AssemblyName);


    /// <summary>
    /// Has the same shape as the slider record, but holds the standard Fink geometry.
    /// </summary>
    internal sealed record StandardFinkRhinoBuild(FinkStandardGeometry Fink,
                                                  IReadOnlyList<GeometryBase> Geometry,
                                                  IReadOnlyList<ObjectAttributes> Attributes,
                                                  Transform InstanceTransform,
                                                  string DefinitionName,
                                                  string AssemblyName);
}
