/*
 * Turns a gable-wall sheathing plan into Rhino solids, one capped Brep per panel spec and in plan
 * order. Build checks that a disabled plan carries no panels. It then works out the
 * inch-to-model-unit scale and a positive tolerance once, and passes them to BuildSolid for each
 * panel. BuildSolid extrudes the panel's closed profile across its depth range. AttachMetadata
 * then stamps the panel's inch-based data onto the Brep as user strings. Any invalid input or
 * failed Rhino step throws instead of skipping the panel, so the result either covers every panel
 * or is not returned at all.
 */
using global::Rhino.Geometry;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussGableSheathingRhinoGeometry
{
    public static IReadOnlyList<CommonTrussGableSheathingRhinoLeaf> Build(
        CommonTrussGableSheathingPlan plan,
        global::Rhino.UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A plan with both sides disabled is only accepted when it is also empty; leftover panels
        // mean the plan is inconsistent, so this throws rather than silently dropping them.
        if (!plan.PrimaryEnabled && !plan.SecondaryEnabled)
        {
            if (plan.Panels.Count != 0) throw new InvalidOperationException("A disabled Common/Fink gable-wall sheathing plan must contain zero panels.");
            return [];
        }

        // Factor from inches to the model's unit, e.g. 25.4 for a millimetre model or 1.0 for an
        // inch model; all spec values are in inches and get multiplied by it.
        double scale = global::Rhino.RhinoMath.UnitScale(global::Rhino.UnitSystem.Inches, units);
        if (scale <= 0.0 || !double.IsFinite(scale)) throw new InvalidOperationException($"Unsupported Rhino model unit system for gable-wall sheathing: {units}.");
        // Guarantees a strictly positive tolerance even when the document reports zero or a
        // negative value.
        double tolerance = Math.Max(Math.Abs(absoluteTolerance), global::Rhino.RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussGableSheathingRhinoLeaf>(plan.Panels.Count);
        foreach (CommonTrussGableSheathingPanelSpec spec in plan.Panels)
        {
            Brep brep = BuildSolid(spec, scale, tolerance);
            AttachMetadata(brep, spec);
            leaves.Add(new CommonTrussGableSheathingRhinoLeaf(brep, spec));
        }
        return leaves;
    }

    private static Brep BuildSolid(CommonTrussGableSheathingPanelSpec spec, double scale, double tolerance)
    {
        // Fewer than three points cannot enclose an area, so no closed profile could be capped.
        if (spec.Profile.Count < 3) throw new InvalidOperationException(spec.Name + " requires at least three profile points.");
        double depthMin = spec.DepthMinInches * scale;
        // For a 0 to 0.5 inch depth in a millimetre model, depthMin is 0 and depthSpan is 12.7;
        // the span must exceed the tolerance or the solid would be flat.
        double depthSpan = (spec.DepthMaxInches * scale) - depthMin;
        if (depthSpan <= tolerance || !double.IsFinite(depthSpan)) throw new InvalidOperationException(spec.Name + " has no valid extrusion depth.");
        // Profile X/Z are in the wall's own plane: for axis "Y" profile X maps to world X and
        // depth runs along Y, while for axis "X" profile X maps to world Y and depth runs along X;
        // world Z always comes from profile Z.
        Point3d[] points = spec.Axis switch
        {
            "Y" => [.. spec.Profile.Select(point => new Point3d(point.X * scale, depthMin, point.Z * scale))],
            "X" => [.. spec.Profile.Select(point => new Point3d(depthMin, point.X * scale, point.Z * scale))],
            _ => throw new InvalidOperationException($"Unsupported gable-wall sheathing axis '{spec.Axis}' for {spec.Name}.")
        };
        if (points.Any(point => !point.IsValid)) throw new InvalidOperationException(spec.Name + " contains a non-finite profile point.");

        var polyline = new Polyline(points.Length + 1);
        foreach (Point3d point in points) polyline.Add(point);
        // Repeating the first point closes the loop; the closed check below and the later capping
        // both depend on it.
        polyline.Add(points[0]);
        if (!polyline.IsValid || !polyline.IsClosed) throw new InvalidOperationException("Rhino could not form the closed " + spec.Name + " profile.");

        using var curve = new PolylineCurve(polyline);
        // Extrudes from the depthMin plane by the span, so the solid occupies exactly DepthMin to
        // DepthMax along the same axis the points were placed on.
        Vector3d extrusion = spec.Axis == "Y"
            ? new Vector3d(0.0, depthSpan, 0.0)
            : new Vector3d(depthSpan, 0.0, 0.0);
        Surface? surface = Surface.CreateExtrusion(curve, extrusion);
        if (surface is null) throw new InvalidOperationException("Rhino could not extrude the " + spec.Name + " gable-wall sheathing profile.");
        Brep? extruded = surface.ToBrep();
        if (extruded is null || !extruded.IsValid) throw new InvalidOperationException("Rhino could not create the " + spec.Name + " gable-wall sheathing Brep.");
        // Extrusion gives only the side walls, and capping adds the two planar end faces; IsSolid
        // confirms the result is closed.
        Brep? capped = extruded.CapPlanarHoles(tolerance);
        if (capped is null || !capped.IsValid || !capped.IsSolid) throw new InvalidOperationException("Rhino could not cap " + spec.Name + " as a valid closed gable-wall sheathing solid.");
        return capped;
    }

    /// <summary>
    /// Values are written in the spec's inches, not scaled model units, with "R" and the invariant
    /// culture so they read back exactly; the profile is stored as "x,z" pairs joined by
    /// semicolons.
    /// </summary>
    private static void AttachMetadata(Brep brep, CommonTrussGableSheathingPanelSpec spec)
    {
        brep.SetUserString("talbelix_object_type", "GABLE_WALL_SHEATHING");
        brep.SetUserString("talbelix_panel_name", spec.Name);
        brep.SetUserString("talbelix_panel_location", spec.Location);
        brep.SetUserString("talbelix_sheathing_layer", spec.Layer.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_sheathing_axis", spec.Axis);
        brep.SetUserString("talbelix_exterior_face", spec.ExteriorFace);
        brep.SetUserString("talbelix_material_id", spec.MaterialId);
        brep.SetUserString("talbelix_sheathing_thickness_inches", spec.ThicknessInches.ToString("R", global::System.Globalization.CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_depth_min_inches", spec.DepthMinInches.ToString("R", global::System.Globalization.CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_depth_max_inches", spec.DepthMaxInches.ToString("R", global::System.Globalization.CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_profile_inches",
            string.Join(";", spec.Profile.Select(p => p.X.ToString("R", global::System.Globalization.CultureInfo.InvariantCulture) + "," + p.Z.ToString("R", global::System.Globalization.CultureInfo.InvariantCulture))));
    }
}
