/*
 * Converts an enabled ceiling-gypsum plan, given in inches, into Rhino solids: one gypsum solid
 * followed by one solid per batten, each extruded from an X/Z profile along model Y. Build checks
 * that the plan is consistent and works out the inch-to-model scale and a positive tolerance once,
 * then hands them to BuildSolid for each piece. It then tags each Brep with user-string metadata
 * and wraps it in a leaf record. Leaves come back with the gypsum first and then the battens in
 * plan order, and any invalid input or failed Rhino step throws InvalidOperationException instead
 * of skipping the piece.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussCeilingGypsumRhinoGeometry
{
    public static IReadOnlyList<CommonTrussCeilingGypsumRhinoLeaf> Build(
        CommonTrussCeilingGypsumPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A disabled plan must also be empty, so stray geometry is reported as an inconsistent
        // plan rather than silently dropped.
        if (!plan.Enabled)
        {
            if (plan.Gypsum is not null || plan.Battens.Count > 0)
            {
                throw new InvalidOperationException("A disabled ceiling-gypsum plan must contain no geometry.");
            }

            return Array.Empty<CommonTrussCeilingGypsumRhinoLeaf>();
        }

        if (plan.Gypsum is null)
        {
            throw new InvalidOperationException("An enabled ceiling-gypsum plan requires the gypsum solid.");
        }

        // Factor from inches to model units; for millimetres it is 25.4, so a 0.5 in value becomes
        // 12.7. Zero, negative, NaN or infinite factors are rejected because every later
        // coordinate is multiplied by this value.
        var unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (!(unitScale > 0.0) || !double.IsFinite(unitScale))
        {
            throw new InvalidOperationException($"Unsupported Rhino model unit system for ceiling gypsum: {units}.");
        }

        // A negative tolerance is made positive and zero falls back to Rhino's zero tolerance, so
        // the depth check and the capping step always get a positive value.
        var tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussCeilingGypsumRhinoLeaf>(1 + plan.Battens.Count);

        var gypsumBrep = BuildSolid(
            plan.Gypsum.Name,
            plan.Gypsum.Profile,
            plan.Gypsum.YMinInches,
            plan.Gypsum.YMaxInches,
            unitScale,
            tolerance);
        AttachGypsumMetadata(gypsumBrep, plan.Gypsum);
        // Gypsum has no station or grain, so its leaf gets -1, an empty grain mode and a zero
        // angle in those slots.
        leaves.Add(new CommonTrussCeilingGypsumRhinoLeaf(
            gypsumBrep,
            "GYPSUM_CEILING",
            plan.Gypsum.Name,
            "CEILING",
            -1,
            string.Empty,
            0.0));

        foreach (var batten in plan.Battens)
        {
            var battenBrep = BuildSolid(
                batten.Name,
                batten.Profile,
                batten.YMinInches,
                batten.YMaxInches,
                unitScale,
                tolerance);
            AttachBattenMetadata(battenBrep, batten);
            leaves.Add(new CommonTrussCeilingGypsumRhinoLeaf(
                battenBrep,
                "CEILING_BATTEN",
                batten.Name,
                batten.Location,
                batten.StationIndex,
                batten.GrainMode,
                batten.GrainAngleRadians));
        }

        return leaves;
    }

    private static Brep BuildSolid(
        string name,
        IReadOnlyList<CommonTrussCeilingPoint2> profilePoints,
        double yMinInches,
        double yMaxInches,
        double scale,
        double tolerance)
    {
        // Fewer than three points cannot enclose an area, so no closed profile could be formed.
        if (profilePoints.Count < 3)
        {
            throw new InvalidOperationException($"{name} requires at least three profile points.");
        }

        var yMin = yMinInches * scale;
        // Depth is in model units, e.g. Y from 0 to 96 in with millimetre units gives 2438.4. A
        // reversed or zero-length range gives a depth at or below tolerance and throws.
        var depth = yMaxInches * scale - yMin;
        if (!(depth > tolerance) || !double.IsFinite(depth))
        {
            throw new InvalidOperationException($"{name} has no valid Y extrusion depth.");
        }

        // The profile lies in the X/Z plane at y = yMin, so extruding by depth along +Y reaches
        // yMax.
        var points = profilePoints
            .Select(point => new Point3d(point.X * scale, yMin, point.Z * scale))
            .ToArray();
        if (points.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException($"{name} contains a non-finite profile point.");
        }

        var polyline = new Polyline(points.Length + 1);
        foreach (var point in points)
        {
            polyline.Add(point);
        }
        // Appending the first point closes the loop, so the profile points themselves should not
        // repeat it.
        polyline.Add(points[0]);
        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException($"Rhino could not form the closed {name} profile.");
        }

        using var profileCurve = new PolylineCurve(polyline);
        // The extrusion holds only the side faces, and its two ends stay open until capped.
        var extrusion = Surface.CreateExtrusion(profileCurve, new Vector3d(0.0, depth, 0.0))
            ?? throw new InvalidOperationException($"Rhino could not extrude {name}.");
        var sideFaces = extrusion.ToBrep();
        if (sideFaces is null || !sideFaces.IsValid)
        {
            throw new InvalidOperationException($"Rhino could not create the {name} Brep.");
        }

        // Capping adds the planar end faces, and the IsSolid check confirms the result encloses a
        // volume before it is returned.
        var solid = sideFaces.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException($"Rhino could not cap {name} as a valid closed solid.");
        }

        return solid;
    }

    private static void AttachGypsumMetadata(Brep brep, CommonTrussCeilingGypsumSolidSpec spec)
    {
        // Metadata stores the plan's inch values, not model units, so it reads the same whatever
        // the document's unit system. The "R" format with invariant culture keeps numbers
        // round-trippable under any locale.
        brep.SetUserString("talbelix_object_type", "GYPSUM_CEILING");
        brep.SetUserString("talbelix_ceiling_name", spec.Name);
        brep.SetUserString("talbelix_gypsum_thickness_inches", spec.ThicknessInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_gypsum_inset_inches", spec.InsetInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_min_inches", spec.YMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_max_inches", spec.YMaxInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_profile_inches", FormatProfile(spec.Profile));
    }

    private static void AttachBattenMetadata(Brep brep, CommonTrussCeilingBattenSolidSpec spec)
    {
        brep.SetUserString("talbelix_object_type", "CEILING_BATTEN");
        brep.SetUserString("talbelix_ceiling_name", spec.Name);
        brep.SetUserString("talbelix_batten_location", spec.Location);
        brep.SetUserString("talbelix_batten_station_index", spec.StationIndex.ToString(CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_grain_mode", spec.GrainMode);
        brep.SetUserString("talbelix_grain_angle_radians", spec.GrainAngleRadians.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_min_inches", spec.YMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_max_inches", spec.YMaxInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_profile_inches", FormatProfile(spec.Profile));
    }

    /// <summary>
    /// Serialises the profile as "x,z" pairs joined by semicolons, in inches; points (0,0) and
    /// (12,0.5) become "0,0;12,0.5".
    /// </summary>
    private static string FormatProfile(IReadOnlyList<CommonTrussCeilingPoint2> profile) =>
        string.Join(";", profile.Select(point =>
            point.X.ToString("R", CultureInfo.InvariantCulture) + "," +
            point.Z.ToString("R", CultureInfo.InvariantCulture)));
}
