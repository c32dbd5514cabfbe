/*
 * Bundles a Rhino Brep solid with its naming, placement and grain-angle values.
 */
namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// As a positional record, two leaves compare equal when all their field values match.
/// </summary>
internal sealed record CommonTrussHeelBlockRhinoLeaf(
    global::Rhino.Geometry.Brep Geometry,
    string Name,
    string LeafKind,
    string Side,
    string Location,
    int PanelIndex,
    string DetailName,
    double GrainAngleRadians);
