/*
 * Turns an eave/gable framing plan into closed Rhino solids, each tagged with user strings that
 * record its source spec. Build rejects an all-disabled plan that still carries solids and
 * computes the inch-to-model scale once. It then runs BuildSolid and AttachMetadata on each spec
 * in plan order and pairs every resulting Brep with its spec in a leaf. A failure at any step
 * throws, so a caller never receives a partial list. Metadata stays in inches with round-trip
 * invariant formatting, whatever the model units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Builds the Common/Fink eave + gable framing plan into native Rhino Breps.
///
/// Each solid's X/Z profile (in inches) is scaled to model units, extruded along +Y
/// over its Y span and capped into a closed solid.
/// </summary>
internal static class CommonTrussEaveGableFramingRhinoGeometry {
    public static IReadOnlyList<CommonTrussEaveGableFramingRhinoLeaf> Build(
        CommonTrussEaveGableFramingPlan plan,
        UnitSystem units,
        double absoluteTolerance) {
        ArgumentNullException.ThrowIfNull(plan);

        // With all three features off the plan must be empty, and the empty result returns before
        // the unit scale is checked, so an unsupported unit system only throws when something
        // would be built.
        if (!plan.SubFasciaEnabled
            && !plan.RakeBoardEnabled
            && !plan.OutlookerEnabled) {
            if (plan.Solids.Count != 0) {
                throw new InvalidOperationException(
                    "A disabled eave/gable framing plan must contain zero solids.");
            }

            return Array.Empty<CommonTrussEaveGableFramingRhinoLeaf>();
        }

        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // The negated comparison also rejects NaN, because NaN > 0 is false; an inch-to-foot model
        // gives 1/12 and passes.
        if (!(scale > 0d) || !double.IsFinite(scale)) {
            throw new InvalidOperationException(
                $"Unsupported Rhino model unit system for eave/gable framing: {units}.");
        }

        // A negative tolerance is made positive and a zero or tiny one is raised to ZeroTolerance,
        // so the depth check and cap step never run with zero tolerance.
        var tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
        var leaves = new List<CommonTrussEaveGableFramingRhinoLeaf>(plan.Solids.Count);

        // Leaves keep the order of plan.Solids; an exception from any spec aborts the whole build.
        foreach (var spec in plan.Solids) {
            var brep = BuildSolid(spec, scale, tolerance);
            AttachMetadata(brep, spec);
            leaves.Add(new CommonTrussEaveGableFramingRhinoLeaf(brep, spec));
        }

        return leaves;
    }

    private static Brep BuildSolid(
        CommonTrussEaveGableFramingSolidSpec spec,
        double scale,
        double tolerance) {
        // Fewer than three points cannot enclose an area once the loop is closed.
        if (spec.Profile.Count < 3) {
            throw new InvalidOperationException(
                $"{spec.VisibleName} requires at least three profile points.");
        }

        // Both values are in model units; in a feet model, YMin 0 and YMax 24 give yMin 0 and
        // depth 2. A YMax at or below YMin gives a depth that fails the check below.
        var yMin = spec.YMinInches * scale;
        var depth = spec.YMaxInches * scale - yMin;
        if (!(depth > tolerance) || !double.IsFinite(depth)) {
            throw new InvalidOperationException(
                $"{spec.VisibleName} has no valid Y extrusion depth.");
        }

        // Profile X and Z are scaled, and every vertex sits in the plane y = yMin, which is the
        // start face of the extrusion.
        var vertices = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(spec.Profile,
                point => new Point3d(
                    point.X * scale,
                    yMin,
                    point.Z * scale)));
        // Point3d.IsValid is false for NaN or infinite coordinates, which would otherwise surface
        // later as an opaque extrusion failure.
        if (System.Linq.Enumerable.Any(vertices, point => !point.IsValid)) {
            throw new InvalidOperationException(
                $"{spec.VisibleName} contains a non-finite profile point.");
        }

        // Capacity is one more than the vertex count because the first vertex is appended again to
        // close the loop.
        var profile = new Polyline(vertices.Length + 1);
        foreach (var vertex in vertices) {
            profile.Add(vertex);
        }

        profile.Add(vertices[0]);
        if (!profile.IsValid || !profile.IsClosed) {
            throw new InvalidOperationException(
                $"Rhino could not form the closed {spec.VisibleName} profile.");
        }

        using var profileCurve = new PolylineCurve(profile);
        // Extruding by (0, depth, 0) sweeps the profile from yMin to yMin + depth and yields only
        // the open side walls.
        var surface = Surface.CreateExtrusion(profileCurve, new Vector3d(0d, depth, 0d));
        if (surface is null) {
            throw new InvalidOperationException(
                $"Rhino could not extrude the {spec.VisibleName} framing profile.");
        }

        var extruded = surface.ToBrep();
        if (extruded is null || !extruded.IsValid) {
            throw new InvalidOperationException(
                $"Rhino could not create the {spec.VisibleName} framing Brep.");
        }

        // Capping fills the two planar end loops at yMin and yMax within tolerance, and the
        // IsSolid check confirms the result is closed.
        var solid = extruded.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid) {
            throw new InvalidOperationException(
                $"Rhino could not cap {spec.VisibleName} as a valid closed framing solid.");
        }

        return solid;
    }

    private static void AttachMetadata(
        Brep brep,
        CommonTrussEaveGableFramingSolidSpec spec) {
        // These tags go on the Brep geometry itself, so they stay with it wherever it is added.
        brep.SetUserString("talbelix_object_type", "EAVE_GABLE_FRAMING");
        brep.SetUserString("talbelix_framing_kind", spec.Kind);
        brep.SetUserString("talbelix_framing_side", spec.Side);
        brep.SetUserString("talbelix_framing_location", spec.Location);
        brep.SetUserString(
            "talbelix_framing_panel_index",
            spec.PanelIndex.ToString(CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_grain_mode", spec.GrainMode);
        // Doubles use "R" with the invariant culture so they parse back to the same value in any
        // locale.
        brep.SetUserString(
            "talbelix_grain_angle_radians",
            spec.GrainAngleRadians.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_structural_outlooker",
            spec.Structural ? "YES" : "NO");
        brep.SetUserString(
            "talbelix_y_min_inches",
            spec.YMinInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_y_max_inches",
            spec.YMaxInches.ToString("R", CultureInfo.InvariantCulture));
        // The profile is stored as "x,z" pairs joined by semicolons in inches; points (0,0) and
        // (3.5,0) give "0,0;3.5,0".
        brep.SetUserString(
            "talbelix_profile_inches",
            string.Join(";", System.Linq.Enumerable.Select(spec.Profile,
                point => point.X.ToString("R", CultureInfo.InvariantCulture) + ","
                    + point.Z.ToString("R", CultureInfo.InvariantCulture))));
    }
}
