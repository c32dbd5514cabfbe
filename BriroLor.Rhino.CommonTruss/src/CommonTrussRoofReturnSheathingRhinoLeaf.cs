/*
 * Holds one Rhino Brep together with its roof-return sheathing solid spec as an immutable record.
 */
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record CommonTrussRoofReturnSheathingRhinoLeaf(Brep Geometry, CommonTrussRoofReturnSheathingSolidSpec Spec);
