/*
 * Turns each framing-solid spec of an enabled Roof Return plan into a closed Rhino Brep and tags
 * it with user strings copied from the spec. Build checks the plan and works out the inch-to-model
 * scale and tolerance once. For each spec in order it then calls BuildSolid and AttachMetadata.
 * Every geometry failure throws rather than skipping, so the result holds exactly one leaf per
 * spec.
 */
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofReturnRhinoGeometry
{
    public static IReadOnlyList<CommonTrussRoofReturnRhinoLeaf> Build(
        CommonTrussRoofReturnPlan plan, UnitSystem units, double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A disabled plan yields an empty list, but only when it carries no solids; a disabled
        // plan that still lists solids is treated as inconsistent and throws.
        if (!plan.Enabled)
        {
            if (plan.FramingSolids.Count != 0)
                throw new InvalidOperationException("A disabled Roof Return plan must contain zero framing solids.");
            return [];
        }

        // Factor from inches to the document's model units, for example 25.4 when the model is in
        // millimeters; it is applied to every base point and extrusion component.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (scale <= 0.0 || !double.IsFinite(scale))
            throw new InvalidOperationException($"Unsupported Rhino model unit system for Roof Returns: {units}.");
        // A negative tolerance is made positive and a zero one is raised to
        // RhinoMath.ZeroTolerance, so every later planarity, length and capping check gets a
        // positive threshold, for example -0.01 becomes 0.01.
        double tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussRoofReturnRhinoLeaf>(plan.FramingSolids.Count);
        foreach (CommonTrussRoofReturnSolidSpec spec in plan.FramingSolids)
        {
            Brep brep = BuildSolid(spec, scale, tolerance);
            AttachMetadata(brep, spec);
            leaves.Add(new(brep, spec));
        }
        return leaves;
    }

    private static Brep BuildSolid(
        CommonTrussRoofReturnSolidSpec spec, double scale, double tolerance)
    {
        // Fewer than three points cannot enclose an area, so they cannot form a profile to
        // extrude.
        if (spec.Base.Count < 3)
            throw new InvalidOperationException($"{spec.Name} requires at least three base points.");
        Point3d[] points = spec.Base.Select(point => new Point3d(
            point.X * scale, point.Y * scale, point.Z * scale)).ToArray();
        // Point3d.IsValid rejects NaN and unset coordinates that the scaling could pass through.
        if (points.Any(point => !point.IsValid))
            throw new InvalidOperationException($"{spec.Name} contains a non-finite base point.");

        var extrusion = new Vector3d(
            spec.Extrusion.X * scale,
            spec.Extrusion.Y * scale,
            spec.Extrusion.Z * scale);
        // The length is checked in model units after scaling, so a vector shorter than the
        // tolerance counts as no extrusion at all.
        if (!extrusion.IsValid || extrusion.Length <= tolerance)
            throw new InvalidOperationException($"{spec.Name} has no valid extrusion vector.");

        // The capacity leaves room for the repeated first point that closes the loop.
        var polyline = new Polyline(points.Length + 1);
        foreach (Point3d point in points)
            polyline.Add(point);
        polyline.Add(points[0]);
        if (!polyline.IsValid || !polyline.IsClosed)
            throw new InvalidOperationException($"Rhino could not form the closed {spec.Name} return-framing profile.");

        using var profile = new PolylineCurve(polyline);
        // Only planarity matters here; the fitted plane is thrown away, but capping the ends later
        // needs a planar profile.
        if (!profile.TryGetPlane(out _, tolerance))
            throw new InvalidOperationException(
                $"{spec.Name} return-framing profile is not planar within Rhino tolerance.");
        Surface? surface = Surface.CreateExtrusion(profile, extrusion);
        if (surface is null)
            throw new InvalidOperationException($"Rhino could not extrude the {spec.Name} return-framing profile.");
        Brep? brep = surface.ToBrep();
        if (brep is null || !brep.IsValid)
            throw new InvalidOperationException($"Rhino could not create the {spec.Name} return-framing Brep.");
        // Capping fills the two planar end loops of the open extruded surface; IsSolid confirms
        // that the result is closed.
        Brep? capped = brep.CapPlanarHoles(tolerance);
        if (capped is null || !capped.IsValid || !capped.IsSolid)
            throw new InvalidOperationException(
                $"Rhino could not cap {spec.Name} as a valid closed return-framing solid.");
        return capped;
    }

    private static void AttachMetadata(Brep brep, CommonTrussRoofReturnSolidSpec spec)
    {
        // Grain-axis components use round-trip "R" formatting with the invariant culture, so they
        // parse back to the same doubles whatever the locale.
        brep.SetUserString("talbelix_object_type", "ROOF_RETURN_FRAMING");
        brep.SetUserString("talbelix_return_kind", spec.Kind);
        brep.SetUserString("talbelix_return_side", spec.Side);
        brep.SetUserString("talbelix_return_location", spec.Location);
        brep.SetUserString("talbelix_return_collection_role", spec.CollectionRole);
        brep.SetUserString("talbelix_grain_axis_x",
            spec.GrainAxis.X.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_grain_axis_y",
            spec.GrainAxis.Y.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_grain_axis_z",
            spec.GrainAxis.Z.ToString("R", CultureInfo.InvariantCulture));
        // Base points are written from the spec in inches, not in scaled model units: points are
        // separated by ";" and coordinates by ",", for example (0,0,0),(12,0,0) gives
        // "0,0,0;12,0,0".
        brep.SetUserString("talbelix_return_base_inches", string.Join(
            ";", spec.Base.Select(PointToken)));
        brep.SetUserString("talbelix_return_extrusion_inches", VectorToken(spec.Extrusion));
    }

    /// <summary>
    /// Formats one point as "x,y,z" using round-trip invariant formatting; VectorToken below does
    /// the same for a vector.
    /// </summary>
    private static string PointToken(CommonTrussRoofReturnPoint3 point) =>
        $"{point.X.ToString("R", CultureInfo.InvariantCulture)}," +
        $"{point.Y.ToString("R", CultureInfo.InvariantCulture)}," +
        $"{point.Z.ToString("R", CultureInfo.InvariantCulture)}";

    private static string VectorToken(CommonTrussRoofReturnVector3 vector) =>
        $"{vector.X.ToString("R", CultureInfo.InvariantCulture)}," +
        $"{vector.Y.ToString("R", CultureInfo.InvariantCulture)}," +
        $"{vector.Z.ToString("R", CultureInfo.InvariantCulture)}";
}
