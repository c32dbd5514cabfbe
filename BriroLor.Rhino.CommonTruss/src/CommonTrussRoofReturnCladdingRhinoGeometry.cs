/*
 * Converts an enabled cladding plan into closed Rhino Brep solids, one per solid spec, each tagged
 * with user-string metadata. Build checks the plan, works out one inch-to-model scale and
 * tolerance, then sends every spec through BuildSolid and AttachMetadata. BuildSolid scales the
 * Core points and vector, closes the base into a planar polyline, extrudes it along the vector and
 * caps both ends. The metadata keeps the spec's unscaled inch values, while the Brep itself is in
 * model units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace BriroLor.Rhino.CommonTruss
{
    /// <summary>
    /// Builds the Roof Return cladding masses inside Rhino.
    /// The Core remains Rhino-blind and owns the geometry contract. This
    /// adapter converts Core inches to Rhino 3dm units, requires planar
    /// extrusion, and caps the mass with Rhino's native planar-hole closer so
    /// the cutter is a solid rather than an open cavity boundary.
    /// </summary>
    internal static class CommonTrussRoofReturnCladdingRhinoGeometry
    {
        /// <summary>
        /// Return solids are emitted before main solids, and each leaf pairs its Brep with the spec
        /// it came from; the first invalid spec throws, so no partial list is ever returned.
        /// </summary>
        public static IReadOnlyList<CommonTrussRoofReturnCladdingRhinoLeaf> Build(
            CommonTrussRoofReturnCladdingPlan plan,
            UnitSystem units,
            double absoluteTolerance)
        {
            if (plan is null) throw new ArgumentNullException(nameof(plan));

            // A disabled plan that still carries solids is reported as inconsistent rather than
            // silently dropped.
            if (!plan.Enabled)
            {
                if (plan.ReturnSolids.Count != 0 || plan.MainSolids.Count != 0)
                    throw new InvalidOperationException("A disabled Roof Return cladding plan must contain zero solids.");
                return Array.Empty<CommonTrussRoofReturnCladdingRhinoLeaf>();
            }

            // The factor multiplies inches into the model's unit, so a millimetre model gives 25.4
            // and an inch model gives 1.
            double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
            // Written as a negated comparison so that a NaN scale is rejected along with zero and
            // negative values.
            if (!(scale > 0.0) || !double.IsFinite(scale))
                throw new InvalidOperationException(
                    $"Unsupported Rhino model unit system for Roof Return cladding: {units}.");

            // A negative tolerance is used by its magnitude and a tiny one is raised to
            // ZeroTolerance, so -0.01 becomes 0.01 and 0 becomes ZeroTolerance.
            double tolerance = Math.Max(Math.Abs(absoluteTolerance), RhinoMath.ZeroTolerance);
            var specs = plan.ReturnSolids.Concat(plan.MainSolids).ToArray();
            var leaves = new List<CommonTrussRoofReturnCladdingRhinoLeaf>(specs.Length);

            foreach (CommonTrussRoofReturnCladdingSolidSpec spec in specs)
            {
                Brep brep = BuildSolid(spec, scale, tolerance);
                AttachMetadata(brep, spec);
                leaves.Add(new CommonTrussRoofReturnCladdingRhinoLeaf(brep, spec));
            }

            return leaves;
        }

        private static Brep BuildSolid(
            CommonTrussRoofReturnCladdingSolidSpec spec,
            double scale,
            double tolerance)
        {
            // Fewer than three points cannot enclose an area to cap.
            if (spec.Base.Count < 3)
                throw new InvalidOperationException(spec.Name + " requires at least three cladding points.");

            Point3d[] points = spec.Base
                .Select(point => new Point3d(point.X * scale, point.Y * scale, point.Z * scale))
                .ToArray();
            // Point3d.IsValid is false for NaN, infinite or unset coordinates.
            if (points.Any(point => !point.IsValid))
                throw new InvalidOperationException(spec.Name + " contains a non-finite cladding point.");

            var extrusion = new Vector3d(
                spec.Extrusion.X * scale,
                spec.Extrusion.Y * scale,
                spec.Extrusion.Z * scale);
            // The length check is in model units, so an extrusion shorter than the tolerance
            // counts as missing.
            if (!extrusion.IsValid || extrusion.Length <= tolerance)
                throw new InvalidOperationException(spec.Name + " has no valid cladding extrusion vector.");

            // The first point is appended again to close the loop, so four base points give five
            // vertices.
            var profile = new Polyline(points.Length + 1);
            foreach (Point3d point in points) profile.Add(point);
            profile.Add(points[0]);
            if (!profile.IsValid || !profile.IsClosed)
                throw new InvalidOperationException("Rhino could not form the closed " + spec.Name + " cladding profile.");

            using var curve = new PolylineCurve(profile);
            // Only the planarity test matters here; the fitted plane itself is discarded.
            if (!curve.TryGetPlane(out Plane _, tolerance))
                throw new InvalidOperationException(spec.Name + " cladding profile is not planar within Rhino tolerance.");

            // The extrusion is an open side surface; its two ends stay open until CapPlanarHoles.
            Surface? surface = Surface.CreateExtrusion(curve, extrusion);
            if (surface is null)
                throw new InvalidOperationException("Rhino could not extrude the " + spec.Name + " cladding profile.");

            Brep? brep = surface.ToBrep();
            if (brep is null || !brep.IsValid)
                throw new InvalidOperationException("Rhino could not create the " + spec.Name + " cladding Brep.");

            // Capping adds the planar end faces, and IsSolid confirms the result is closed rather
            // than an open boundary.
            Brep? capped = brep.CapPlanarHoles(tolerance);
            if (capped is null || !capped.IsValid || !capped.IsSolid)
                throw new InvalidOperationException(
                    "Rhino could not cap " + spec.Name + " as a valid closed cladding solid.");

            return capped;
        }

        /// <summary>
        /// Stored values are the spec's Core inches, not the scaled model coordinates of the Brep.
        /// </summary>
        private static void AttachMetadata(Brep brep, CommonTrussRoofReturnCladdingSolidSpec spec)
        {
            brep.SetUserString("talbelix_object_type", "ROOF_RETURN_CLADDING");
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
            brep.SetUserString("talbelix_support_offset_inches", Token(spec.SupportOffsetInches));
            brep.SetUserString("talbelix_cladding_extension_inches", Token(spec.ExtensionInches));
            brep.SetUserString("talbelix_return_base_inches",
                string.Join(";", spec.Base.Select(PointToken)));
            brep.SetUserString("talbelix_return_extrusion_inches", VectorToken(spec.Extrusion));
        }

        /// <summary>
        /// The round-trip format with the invariant culture lets the text parse back to the same
        /// double in any locale.
        /// </summary>
        private static string Token(double value) =>
            value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A point becomes "x,y,z", and the base list joins points with ";", for example
        /// "0,0,0;12,0,0".
        /// </summary>
        private static string PointToken(CommonTrussRoofReturnPoint3 point) =>
            $"{Token(point.X)},{Token(point.Y)},{Token(point.Z)}";

        private static string VectorToken(CommonTrussRoofReturnVector3 vector) =>
            $"{Token(vector.X)},{Token(vector.Y)},{Token(vector.Z)}";
    }
}
