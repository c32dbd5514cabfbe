/*
 * Declares immutable records that pair Rhino geometry with core truss data for gable sheathing
 * panels and gutters, plus a pair of material indices.
 */
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record GableSheathingMaterialBridge(
    int ParentMaterialIndex,
    int ExteriorMaterialChannelIndex);

internal sealed record CommonTrussGableSheathingRhinoLeaf(
    Brep Geometry,
    CommonTrussGableSheathingPanelSpec Spec);

/// <summary>
/// Name, Kind, Side, End and Style are plain strings, and this record checks none of them.
/// </summary>
internal sealed record CommonTrussGutterRhinoLeaf(
    string Name,
    string Kind,
    string Side,
    string End,
    string Style,
    GeometryBase Geometry);
