using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// The solid builder shared by the roof-batten and ceiling-insulation layers: an X/Z profile in
/// inches, scaled to model units, extruded along +Y from YMin to YMax and capped into a closed Brep.
/// </summary>
internal static class CommonTrussProfileSolidRhinoGeometry
{
    /// <summary>
    /// Inches to model units, e.g. 25.4 for millimetres; unitless or custom units are refused.
    /// </summary>
    public static double ModelScale(UnitSystem units, string layer)
    {
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (!(scale > 0.0) || !double.IsFinite(scale))
        {
            throw new InvalidOperationException($"Unsupported Rhino model unit system for {layer}: {units}.");
        }

        return scale;
    }

    /// <summary>Taken by magnitude with a floor, so capping never runs with a zero tolerance.</summary>
    public static double Tolerance(double absoluteTolerance) =>
        Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);

    public static Brep Build(
        string name,
        string noun,
        IReadOnlyList<(double X, double Z)> profile,
        double yMinInches,
        double yMaxInches,
        double scale,
        double tolerance)
    {
        if (profile.Count < 3)
        {
            throw new InvalidOperationException($"{name} requires at least three profile points.");
        }

        double yMin = yMinInches * scale;
        double depth = yMaxInches * scale - yMin;
        // The negated comparison also rejects a NaN depth.
        if (!(depth > tolerance) || !double.IsFinite(depth))
        {
            throw new InvalidOperationException($"{name} has no valid Y extrusion depth.");
        }

        Point3d[] points = profile.Select(point => new Point3d(point.X * scale, yMin, point.Z * scale)).ToArray();
        if (points.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException($"{name} contains a non-finite profile point.");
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
            throw new InvalidOperationException($"Rhino could not form the closed {name} profile.");
        }

        using var profileCurve = new PolylineCurve(polyline);
        Surface surface = Surface.CreateExtrusion(profileCurve, new Vector3d(0.0, depth, 0.0))
            ?? throw new InvalidOperationException($"Rhino could not extrude the {name} {noun} profile.");
        Brep? extruded = surface.ToBrep();
        if (extruded is null || !extruded.IsValid)
        {
            throw new InvalidOperationException($"Rhino could not create the {name} {noun} Brep.");
        }

        Brep? solid = extruded.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException($"Rhino could not cap {name} as a valid closed {noun} solid.");
        }

        return solid;
    }

    /// <summary>
    /// The shape keys: Y extents and the profile in inches ("x,z" pairs joined by ";", without the
    /// closing repeat of the first point), numbers as "R" with the invariant culture.
    /// </summary>
    public static void AttachShape(Brep brep, double yMinInches, double yMaxInches, IReadOnlyList<(double X, double Z)> profile)
    {
        brep.SetUserString("talbelix_y_min_inches", yMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_y_max_inches", yMaxInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_profile_inches",
            string.Join(";", profile.Select(point =>
                point.X.ToString("R", CultureInfo.InvariantCulture) + "," +
                point.Z.ToString("R", CultureInfo.InvariantCulture))));
    }
}
