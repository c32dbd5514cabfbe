/*
 * Turns a gable-wall cladding plan into capped Rhino Brep solids, one per panel, each tagged with
 * user strings that describe the panel. Build checks the plan and the unit conversion first. For
 * each panel it then calls BuildSolid to extrude the inch-based profile across the panel's depth
 * range, and AttachMetadata to label the result, pairing both in a leaf. Any invalid panel throws
 * an InvalidOperationException, which aborts the whole build, so a partial list is never returned.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussGableCladdingRhinoGeometry
{
    public static IReadOnlyList<CommonTrussGableCladdingRhinoLeaf> Build(
        CommonTrussGableCladdingPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A disabled plan yields an empty list only if it carries no panels; a disabled plan that
        // still has panels is treated as inconsistent and rejected.
        if (!plan.Enabled)
        {
            if (plan.Panels.Count > 0)
            {
                throw new InvalidOperationException("A disabled Common/Fink gable-wall cladding plan must contain zero panels.");
            }

            return Array.Empty<CommonTrussGableCladdingRhinoLeaf>();
        }

        // This is the factor from inches to model units, and every plan dimension is multiplied by
        // it; for a Feet model it is 1/12, so a 6-inch coordinate becomes 0.5.
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            throw new InvalidOperationException($"Unsupported Rhino model unit system for gable-wall cladding: {units}.");
        }

        // The tolerance is never below RhinoMath.ZeroTolerance, and a negative input is taken by
        // magnitude; it sets both the minimum extrusion depth and the capping tolerance.
        var tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussGableCladdingRhinoLeaf>(plan.Panels.Count);
        foreach (var panel in plan.Panels)
        {
            var brep = BuildSolid(panel, scale, tolerance);
            AttachMetadata(brep, panel);
            leaves.Add(new CommonTrussGableCladdingRhinoLeaf(brep, panel));
        }

        return leaves;
    }

    private static global::Rhino.Geometry.Brep BuildSolid(
        CommonTrussGableCladdingPanelSpec spec,
        double scale,
        double tolerance)
    {
        // Fewer than three points cannot enclose an area, so the profile could never be capped
        // into a solid.
        if (spec.Profile.Count < 3)
        {
            throw new InvalidOperationException($"{spec.Name} requires at least three profile points.");
        }

        var depthMin = spec.DepthMinInches * scale;
        var depthMax = spec.DepthMaxInches * scale;
        // Depth is measured after scaling: a 0.5 to 1.0 inch range in a Feet model gives about
        // 0.0417, which must exceed the tolerance, while a reversed or zero range fails here.
        var depthLength = depthMax - depthMin;
        if (depthLength <= tolerance || double.IsNaN(depthLength) || double.IsInfinity(depthLength))
        {
            throw new InvalidOperationException($"{spec.Name} has no valid extrusion depth.");
        }

        global::Rhino.Geometry.Point3d[] profile;
        // Profile X and Z are in-plane coordinates, and Axis picks which world axis carries the
        // panel thickness; every point is placed on the depthMin face before sweeping.
        switch (spec.Axis)
        {
            case "Y":
                // X is along the gable, Y is panel thickness, Z is height.
                profile = spec.Profile.Select(point => new global::Rhino.Geometry.Point3d(
                    point.X * scale,
                    depthMin,
                    point.Z * scale)).ToArray();
                break;
            case "X":
                // Y is along the gable, X is panel thickness, Z is height.
                profile = spec.Profile.Select(point => new global::Rhino.Geometry.Point3d(
                    depthMin,
                    point.X * scale,
                    point.Z * scale)).ToArray();
                break;
            default:
                throw new InvalidOperationException($"Unsupported gable-wall cladding axis '{spec.Axis}' for {spec.Name}.");
        }

        // Point3d.IsValid is false for NaN or infinite coordinates, which catches bad input that
        // scaling would pass straight through.
        if (profile.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException($"{spec.Name} contains a non-finite profile point.");
        }

        var closed = new global::Rhino.Geometry.Polyline(profile.Length + 1);
        foreach (var point in profile)
        {
            closed.Add(point);
        }
        // Repeating the first point closes the outline, which both the closed check and
        // CapPlanarHoles rely on.
        closed.Add(profile[0]);

        if (!closed.IsValid || !closed.IsClosed)
        {
            throw new InvalidOperationException($"Rhino could not form the closed {spec.Name} profile.");
        }

        var curve = new global::Rhino.Geometry.PolylineCurve(closed);
        try
        {
            // Axis can only be X or Y at this point, so the sweep runs from depthMin to depthMax
            // along the same thickness axis chosen above.
            var sweep = spec.Axis == "Y"
                ? new global::Rhino.Geometry.Vector3d(0.0, depthLength, 0.0)
                : new global::Rhino.Geometry.Vector3d(depthLength, 0.0, 0.0);

            var surface = global::Rhino.Geometry.Surface.CreateExtrusion(curve, sweep);
            if (surface is null)
            {
                throw new InvalidOperationException($"Rhino could not extrude the {spec.Name} gable-wall cladding profile.");
            }

            var brep = surface.ToBrep();
            if (brep is null || !brep.IsValid)
            {
                throw new InvalidOperationException($"Rhino could not create the {spec.Name} gable-wall cladding Brep.");
            }

            // The extrusion alone is an open tube; capping its two planar end loops is what makes
            // IsSolid true.
            var cappedBrep = brep.CapPlanarHoles(tolerance);
            if (cappedBrep is null || !cappedBrep.IsValid || !cappedBrep.IsSolid)
            {
                throw new InvalidOperationException($"Rhino could not cap {spec.Name} as a valid closed gable-wall cladding solid.");
            }

            return cappedBrep;
        }
        finally
        {
            // The temporary profile curve is disposed whether the extrusion succeeds or throws.
            curve.Dispose();
        }
    }

    private static void AttachMetadata(global::Rhino.Geometry.Brep brep, CommonTrussGableCladdingPanelSpec spec)
    {
        brep.SetUserString("talbelix_object_type", "GABLE_WALL_CLADDING");
        brep.SetUserString("talbelix_gable_cladding_name", spec.Name);
        brep.SetUserString("talbelix_panel_location", spec.Location);
        brep.SetUserString("talbelix_cladding_axis", spec.Axis);
        brep.SetUserString("talbelix_exterior_face", spec.ExteriorFace);
        brep.SetUserString("talbelix_material_id", spec.MaterialId);
        // Both offsets stay in inches, unscaled, and are written in round-trip format with
        // invariant culture so the exact double can be parsed back regardless of locale.
        brep.SetUserString(
            "talbelix_material_vertical_offset",
            spec.MaterialVerticalOffsetInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_material_horizontal_offset",
            spec.MaterialHorizontalOffsetInches.ToString("R", CultureInfo.InvariantCulture));
    }
}
