/*
 * Declares two immutable records that only carry data: a file's mapping with its source size in
 * inches and three axis vectors, and a named cladding brep with its material and angle.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using BriroLor.Core;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss
{
    /// <summary>
    /// Record equality compares all seven values, so two specs match only when their file name,
    /// sizes, kind and axis vectors all agree.
    /// </summary>
    internal sealed record RoofCladdingNativeMappingSpec(
        string FileName,
        double SourceUInches,
        double SourceVInches,
        string Kind,
        Vector3d UAxis,
        Vector3d VAxis,
        Vector3d WAxis);

    /// <summary>
    /// OutwardNormal is nullable, so a leaf may have no outward direction.
    /// </summary>
    internal sealed record CommonTrussRoofCladdingRhinoLeaf(
        Brep Geometry,
        string Name,
        string Role,
        string Side,
        string MaterialId,
        double PhiRadians,
        CommonTrussRoofVector2? OutwardNormal);
}
