using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Builds the ceiling-insulation plan (one blown solid, or one batt per bay) into closed Rhino
/// Breps: each X/Z profile (inches) is scaled to model units, extruded along +Y and capped.
/// </summary>
internal static class CommonTrussCeilingInsulationRhinoGeometry
{
    /// <summary>
    /// Returns one leaf per plan solid, in plan order. Material metadata is left to
    /// CommonTrussCeilingInsulationPresentation, which writes its own keys.
    /// </summary>
    public static IReadOnlyList<CommonTrussCeilingInsulationRhinoLeaf> Build(
        CommonTrussCeilingInsulationPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.Enabled)
        {
            // A disabled plan must be empty; stray solids throw rather than being dropped.
            if (plan.Solids.Count != 0)
            {
                throw new InvalidOperationException("A disabled ceiling-insulation plan must contain zero solids.");
            }

            return Array.Empty<CommonTrussCeilingInsulationRhinoLeaf>();
        }

        // Inches to model units, e.g. 25.4 for millimetres; unitless or custom units are refused.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (!(scale > 0.0) || !double.IsFinite(scale))
        {
            throw new InvalidOperationException($"Unsupported Rhino model unit system for ceiling insulation: {units}.");
        }

        // Taken by magnitude with a floor, so capping never runs with a zero tolerance.
        double tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussCeilingInsulationRhinoLeaf>(plan.Solids.Count);
        foreach (CommonTrussCeilingInsulationSolidSpec spec in plan.Solids)
        {
            Brep brep = BuildSolid(spec, scale, tolerance);
            AttachMetadata(brep, spec);
            leaves.Add(new CommonTrussCeilingInsulationRhinoLeaf(brep, spec));
        }

        return leaves;
    }

    private static Brep BuildSolid(CommonTrussCeilingInsulationSolidSpec spec, double scale, double tolerance)
    {
        if (spec.Profile.Count < 3)
        {
            throw new InvalidOperationException($"{spec.Name} requires at least three profile points.");
        }

        double yMin = spec.YMinInches * scale;
        double depth = spec.YMaxInches * scale - yMin;
        // The negated comparison also rejects a NaN depth.
        if (!(depth > tolerance) || !double.IsFinite(depth))
        {
            throw new InvalidOperationException($"{spec.Name} has no valid Y extrusion depth.");
        }

        Point3d[] points = spec.Profile
            .Select(point => new Point3d(point.X * scale, yMin, point.Z * scale))
            .ToArray();
        if (points.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException($"{spec.Name} contains a non-finite profile point.");
        }

        // Repeating the first point closes the polyline, so capping can make a solid.
        var polyline = new Polyline(points.Length + 1);
        foreach (Point3d point in points)
        {
            polyline.Add(point);
        }

        polyline.Add(points[0]);
        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException($"Rhino could not form the closed {spec.Name} profile.");
        }

        using var profileCurve = new PolylineCurve(polyline);
        Surface surface = Surface.CreateExtrusion(profileCurve, new Vector3d(0.0, depth, 0.0))
            ?? throw new InvalidOperationException($"Rhino could not extrude the {spec.Name} insulation profile.");
        Brep? extruded = surface.ToBrep();
        if (extruded is null || !extruded.IsValid)
        {
            throw new InvalidOperationException($"Rhino could not create the {spec.Name} insulation Brep.");
        }

        Brep? solid = extruded.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException($"Rhino could not cap {spec.Name} as a valid closed insulation solid.");
        }

        return solid;
    }

    /// <summary>
    /// Shape keys only, as the sibling builders write them: Y extents and profile in inches,
    /// "R" with the invariant culture.
    /// </summary>
    private static void AttachMetadata(Brep brep, CommonTrussCeilingInsulationSolidSpec spec)
    {
        brep.SetUserString("talbelix_object_type", "CEILING_INSULATION");
        brep.SetUserString("talbelix_y_min_inches", spec.YMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_max_inches", spec.YMaxInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_profile_inches",
            string.Join(";", spec.Profile.Select(point =>
                point.X.ToString("R", CultureInfo.InvariantCulture) + "," +
                point.Z.ToString("R", CultureInfo.InvariantCulture))));
    }
}
