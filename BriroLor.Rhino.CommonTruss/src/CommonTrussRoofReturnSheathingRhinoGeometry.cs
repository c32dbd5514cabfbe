/*
 * Turns an enabled roof-return sheathing plan into closed Rhino Brep solids, one per solid spec,
 * with the return solids first and the main solids after. Build checks the plan and the unit
 * scale, then sends each spec through BuildSolid and AttachMetadata. BuildSolid scales the spec's
 * inch-based base points and extrusion into model units, closes the points into a planar polyline,
 * extrudes it and caps it. AttachMetadata writes the spec's unscaled inch values onto the Brep as
 * invariant-culture user strings. A spec that cannot become a valid solid throws instead of being
 * skipped.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Runtime;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofReturnSheathingRhinoGeometry
{
    public static IReadOnlyList<CommonTrussRoofReturnSheathingRhinoLeaf> Build(
        CommonTrussRoofReturnSheathingPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A disabled plan must hold no solids at all, or this throws; an empty disabled plan
        // yields an empty list.
        if (!plan.Enabled)
        {
            if (plan.ReturnSolids.Count != 0 || plan.MainSolids.Count != 0)
            {
                throw new InvalidOperationException(
                    "A disabled Roof Return sheathing plan must contain zero solids.");
            }

            return [];
        }

        // Factor from inches to the model's units, e.g. 25.4 for millimeters, so a base point at X
        // = 12 becomes X = 304.8.
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (scale <= 0.0 || !double.IsFinite(scale))
        {
            throw new InvalidOperationException(
                $"Unsupported Rhino model unit system for Roof Return sheathing: {units}.");
        }

        // A negative tolerance is used by its magnitude, and zero is raised to
        // RhinoMath.ZeroTolerance so the extrusion-length and planarity checks still have a
        // positive threshold.
        var tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        // Leaves come out in this order: every return solid, then every main solid.
        var specs = plan.ReturnSolids.Concat(plan.MainSolids).ToArray();
        var leaves = new List<CommonTrussRoofReturnSheathingRhinoLeaf>(specs.Length);

        foreach (var spec in specs)
        {
            var brep = BuildSolid(spec, scale, tolerance);
            AttachMetadata(brep, spec);
            leaves.Add(new CommonTrussRoofReturnSheathingRhinoLeaf(brep, spec));
        }

        return leaves;
    }

    private static Brep BuildSolid(
        CommonTrussRoofReturnSheathingSolidSpec spec,
        double scale,
        double tolerance)
    {
        // Fewer than three points cannot enclose an area to extrude.
        if (spec.Base.Count < 3)
        {
            throw new InvalidOperationException($"{spec.Name} requires at least three sheathing points.");
        }

        var points = spec.Base
            .Select(point => new Point3d(
                point.X * scale,
                point.Y * scale,
                point.Z * scale))
            .ToArray();
        // Catches NaN or infinite coordinates, including any that scaling produces.
        if (points.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException($"{spec.Name} contains a non-finite sheathing point.");
        }

        var extrusion = new Vector3d(
            spec.Extrusion.X * scale,
            spec.Extrusion.Y * scale,
            spec.Extrusion.Z * scale);
        // Checked after scaling, so the minimum length is in model units and not in inches.
        if (!extrusion.IsValid || extrusion.Length <= tolerance)
        {
            throw new InvalidOperationException($"{spec.Name} has no valid sheathing extrusion vector.");
        }

        // Capacity leaves room for the closing point appended after the loop.
        var polyline = new Polyline(points.Length + 1);
        foreach (var point in points)
        {
            polyline.Add(point);
        }

        polyline.Add(points[0]);
        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException(
                $"Rhino could not form the closed {spec.Name} sheathing profile.");
        }

        using var profile = new PolylineCurve(polyline);
        // A planar profile is required because CapPlanarHoles below can only cap planar end loops.
        if (!profile.TryGetPlane(out _, tolerance))
        {
            throw new InvalidOperationException(
                $"{spec.Name} sheathing profile is not planar within Rhino tolerance.");
        }

        var surface = Surface.CreateExtrusion(profile, extrusion);
        if (surface is null)
        {
            throw new InvalidOperationException(
                $"Rhino could not extrude the {spec.Name} sheathing profile.");
        }

        var extruded = surface.ToBrep();
        if (extruded is null || !extruded.IsValid)
        {
            throw new InvalidOperationException($"Rhino could not create the {spec.Name} sheathing Brep.");
        }

        // CapPlanarHoles returns a new Brep; IsSolid confirms both ends were capped into a closed
        // volume.
        var closed = extruded.CapPlanarHoles(tolerance);
        if (closed is null || !closed.IsValid || !closed.IsSolid)
        {
            throw new InvalidOperationException(
                $"Rhino could not cap {spec.Name} as a valid closed sheathing solid.");
        }

        return closed;
    }

    private static void AttachMetadata(Brep brep, CommonTrussRoofReturnSheathingSolidSpec spec)
    {
        // Values come from the spec in inches, not from the scaled Brep, so the stored metadata
        // does not depend on the model's unit system.
        brep.SetUserString("talbelix_object_type", "ROOF_RETURN_SHEATHING");
        brep.SetUserString("talbelix_return_kind", spec.Kind);
        brep.SetUserString("talbelix_return_side", spec.Side);
        brep.SetUserString("talbelix_return_location", spec.Location);
        brep.SetUserString("talbelix_material_id", spec.MaterialId);
        brep.SetUserString("talbelix_slope_axis_x", Token(spec.SlopeAxis.X));
        brep.SetUserString("talbelix_slope_axis_y", Token(spec.SlopeAxis.Y));
        brep.SetUserString("talbelix_slope_axis_z", Token(spec.SlopeAxis.Z));
        brep.SetUserString("talbelix_transverse_axis_x", Token(spec.TransverseAxis.X));
        brep.SetUserString("talbelix_transverse_axis_y", Token(spec.TransverseAxis.Y));
        brep.SetUserString("talbelix_transverse_axis_z", Token(spec.TransverseAxis.Z));
        brep.SetUserString(
            "talbelix_return_base_inches",
            string.Join(";", spec.Base.Select(PointToken)));
        brep.SetUserString("talbelix_return_extrusion_inches", VectorToken(spec.Extrusion));
    }

    /// <summary>
    /// Round-trip "R" format with the invariant culture, so the text parses back to the same double
    /// whatever the machine's locale.
    /// </summary>
    private static string Token(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Coordinates are joined with commas; the base points are joined with semicolons in
    /// AttachMetadata.
    /// </summary>
    private static string PointToken(CommonTrussRoofReturnPoint3 point) =>
        $"{Token(point.X)},{Token(point.Y)},{Token(point.Z)}";

    private static string VectorToken(CommonTrussRoofReturnVector3 vector) =>
        $"{Token(vector.X)},{Token(vector.Y)},{Token(vector.Z)}";
}
