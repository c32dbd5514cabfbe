/*
 * Converts an inch-based roof-cladding plan into capped Brep solids in the model's units, each
 * paired with a leaf record that carries its name, role, side, material, pitch and normal. Build
 * checks the plan and sends each cladding solid, then the optional ridge cap, through BuildSolid.
 * It then stamps the same facts onto each Brep as user strings through AttachMetadata. BuildSolid
 * extrudes an X-Z profile polygon along +Y between the two Y bounds and caps both ends, throwing
 * at the first Rhino step that fails. Cladding leaves come first in plan order, and the ridge cap
 * comes last when present.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Builds closed structure-only roof-cladding and ridge-cap Breps. The result
/// contains no Rhino document, command, layer, attribute, BakeObjects, or save
/// side effects.
/// </summary>
internal static class CommonTrussRoofCladdingRhinoGeometry
{
    /// <summary>
    /// Returns nothing for a disabled plan; otherwise returns one leaf per cladding solid plus one
    /// for the ridge cap.
    /// </summary>
    public static IReadOnlyList<CommonTrussRoofCladdingRhinoLeaf> Build(
        CommonTrussRoofCladdingPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A disabled plan that still holds geometry is rejected rather than silently dropped.
        if (!plan.Enabled)
        {
            if (plan.CladdingSolids.Count != 0 || plan.RidgeCap is not null)
            {
                throw new InvalidOperationException(
                    "A disabled roof-cladding plan must contain zero geometry.");
            }

            return Array.Empty<CommonTrussRoofCladdingRhinoLeaf>();
        }

        // Factor from inches to model units, e.g. 0.0254 for meters or 1/12 for feet; a zero or
        // non-finite factor means the unit system cannot be scaled to.
        double scaleFromInches = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (scaleFromInches <= 0.0 || !double.IsFinite(scaleFromInches))
        {
            throw new InvalidOperationException(
                $"Unsupported Rhino model unit system for roof cladding: {units}.");
        }

        // A negative tolerance is used by magnitude, and zero is raised to
        // RhinoMath.ZeroTolerance, so the depth check and the capping never run with a zero
        // tolerance.
        double tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussRoofCladdingRhinoLeaf>(
            plan.CladdingSolids.Count + (plan.RidgeCap is null ? 0 : 1));

        foreach (CommonTrussRoofCladdingSolidSpec spec in plan.CladdingSolids)
        {
            Brep brep = BuildSolid(
                spec.Name,
                spec.Profile,
                spec.YMinInches,
                spec.YMaxInches,
                scaleFromInches,
                tolerance);
            // Slope angle from the outward normal: atan2(|X|, |Z|) is the normal's tilt from
            // vertical, which equals the roof's tilt from horizontal. For example, normal (-0.6,
            // 0.8) gives about 0.6435 rad, a 9-in-12 pitch. Absolute values make both sides report
            // the same positive pitch.
            double pitchRadians = Math.Atan2(Math.Abs(spec.OutwardNormal.X), Math.Abs(spec.OutwardNormal.Z));
            AttachMetadata(
                brep,
                spec.Name,
                role: "ROOF_CLADDING",
                side: spec.Side,
                materialId: spec.MaterialId,
                phiRadians: pitchRadians,
                normal: spec.OutwardNormal,
                spec.YMinInches,
                spec.YMaxInches,
                spec.Profile);
            // The leaf repeats the metadata values, so callers need not parse user strings back.
            leaves.Add(new CommonTrussRoofCladdingRhinoLeaf(
                brep,
                spec.Name,
                "ROOF_CLADDING",
                spec.Side,
                spec.MaterialId,
                pitchRadians,
                spec.OutwardNormal));
        }

        CommonTrussRidgeCapSolidSpec? ridgeCap = plan.RidgeCap;
        if (ridgeCap is not null)
        {
            Brep brep = BuildSolid(
                ridgeCap.Name,
                ridgeCap.Profile,
                ridgeCap.YMinInches,
                ridgeCap.YMaxInches,
                scaleFromInches,
                tolerance);
            // The ridge cap has no single outward normal, so no normal keys are written and the
            // leaf's OutwardNormal is null. Its pitch comes straight from the spec.
            AttachMetadata(
                brep,
                ridgeCap.Name,
                role: "RIDGE_CAP",
                side: "RIDGE",
                materialId: ridgeCap.MaterialId,
                phiRadians: ridgeCap.PhiRadians,
                normal: null,
                ridgeCap.YMinInches,
                ridgeCap.YMaxInches,
                ridgeCap.Profile);
            leaves.Add(new CommonTrussRoofCladdingRhinoLeaf(
                brep,
                ridgeCap.Name,
                "RIDGE_CAP",
                "RIDGE",
                ridgeCap.MaterialId,
                ridgeCap.PhiRadians,
                OutwardNormal: null));
        }

        return leaves;
    }

    /// <summary>
    /// Profile points are X,Z pairs in inches; the result is a closed solid in model units that
    /// spans yMin to yMax along Y.
    /// </summary>
    private static Brep BuildSolid(
        string name,
        IReadOnlyList<CommonTrussPoint2> profilePoints,
        double yMinInches,
        double yMaxInches,
        double scaleFromInches,
        double tolerance)
    {
        // Fewer than three points cannot enclose an area to extrude.
        if (profilePoints.Count < 3)
        {
            throw new InvalidOperationException(
                $"{name} requires at least three profile points.");
        }

        double yMin = yMinInches * scaleFromInches;
        // Depth in model units, e.g. 0 to 24 inches in a feet model gives 2.0. NaN passes the <=
        // test, so the IsFinite check is what catches it.
        double yDepth = (yMaxInches * scaleFromInches) - yMin;
        if (yDepth <= tolerance || !double.IsFinite(yDepth))
        {
            throw new InvalidOperationException(
                $"{name} has no valid Y extrusion depth.");
        }

        // The profile is laid on the plane Y = yMin, so the extrusion starts at the lower bound.
        Point3d[] points = profilePoints.Select(point => new Point3d(
            point.X * scaleFromInches,
            yMin,
            point.Z * scaleFromInches)).ToArray();
        // Point3d.IsValid is false for unset or non-finite coordinates, e.g. from overflowed
        // scaling.
        if (points.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException($"{name} contains a non-finite profile point.");
        }

        var polyline = new Polyline(points.Length + 1);
        foreach (Point3d point in points)
        {
            polyline.Add(point);
        }

        // Re-adding the first point closes the loop, which is why the capacity is one more than
        // the point count.
        polyline.Add(points[0]);
        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException($"Rhino could not form the closed {name} profile.");
        }

        using var profileCurve = new PolylineCurve(polyline);
        // Extruding by +yDepth along Y makes the far end land at yMax.
        Surface? surface = Surface.CreateExtrusion(profileCurve, new Vector3d(0.0, yDepth, 0.0));
        if (surface is null)
        {
            throw new InvalidOperationException($"Rhino could not extrude {name}.");
        }

        Brep? extruded = surface.ToBrep();
        if (extruded is null || !extruded.IsValid)
        {
            throw new InvalidOperationException($"Rhino could not create the {name} Brep.");
        }

        // Capping fills the two planar end loops, and the IsSolid check confirms that the result
        // is closed.
        Brep? solid = extruded.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException(
                $"Rhino could not cap {name} as a valid closed solid.");
        }

        return solid;
    }

    /// <summary>
    /// Numbers are written with the "R" format under the invariant culture, so they parse back
    /// exactly whatever the locale. The Y bounds and profile stay in inches, not model units, and
    /// the role is written under two keys.
    /// </summary>
    private static void AttachMetadata(
        Brep brep,
        string name,
        string role,
        string side,
        string materialId,
        double phiRadians,
        CommonTrussRoofVector2? normal,
        double yMinInches,
        double yMaxInches,
        IReadOnlyList<CommonTrussPoint2> profile)
    {
        brep.SetUserString("talbelix_object_type", role);
        brep.SetUserString("talbelix_roof_cladding_role", role);
        brep.SetUserString("talbelix_roof_side", side);
        brep.SetUserString("talbelix_material_id", materialId);
        brep.SetUserString("talbelix_phi_radians", phiRadians.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_min_inches", yMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_max_inches", yMaxInches.ToString("R", CultureInfo.InvariantCulture));
        // Normal keys are written only when a normal is given, which means for cladding and not
        // for the ridge cap.
        if (normal is CommonTrussRoofVector2 outwardNormal)
        {
            brep.SetUserString("talbelix_roof_normal_x",
                outwardNormal.X.ToString("R", CultureInfo.InvariantCulture));
            brep.SetUserString("talbelix_roof_normal_z",
                outwardNormal.Z.ToString("R", CultureInfo.InvariantCulture));
        }
        // Profile serialized as "x,z" pairs joined by ';', e.g. points (0,0) and (12,9) become
        // "0,0;12,9".
        brep.SetUserString(
            "talbelix_profile_inches",
            string.Join(";", profile.Select(point =>
                point.X.ToString("R", CultureInfo.InvariantCulture) + "," +
                point.Z.ToString("R", CultureInfo.InvariantCulture))));
        brep.SetUserString("talbelix_object_name", name);
    }
}
