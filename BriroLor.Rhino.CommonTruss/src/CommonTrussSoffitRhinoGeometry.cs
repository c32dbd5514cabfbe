/*
 * Builds one closed Rhino solid per soffit or finish-fascia leaf spec and returns an empty list
 * for a plan with no leaves. BuildSolid scales the spec's 3D base polygon from inches to model
 * units and closes it. It then extrudes the polygon along the spec's own scaled extrusion vector
 * and caps the ends. AttachMetadata records kind, name, material, side and location, plus the
 * polygon and extrusion in inches. CommonTrussSoffitPresentation later reads the extrusion string
 * back to choose texture-mapping axes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussSoffitRhinoGeometry
{
    public static IReadOnlyList<CommonTrussSoffitRhinoLeaf> Build(
        CommonTrussSoffitPlan plan,
        global::Rhino.UnitSystem units,
        double tolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Leaves.Count == 0)
        {
            return Array.Empty<CommonTrussSoffitRhinoLeaf>();
        }

        // This converts inches to model units, e.g. 25.4 for millimetres.
        double scale = global::Rhino.RhinoMath.UnitScale(global::Rhino.UnitSystem.Inches, units);
        List<CommonTrussSoffitRhinoLeaf> leaves = new(plan.Leaves.Count);
        // Each leaf is built, tagged and wrapped in plan order; an exception from any leaf stops
        // the whole build.
        foreach (CommonTrussSoffitLeafSpec spec in plan.Leaves)
        {
            Brep brep = BuildSolid(spec, scale, tolerance);
            AttachMetadata(brep, spec);
            leaves.Add(new CommonTrussSoffitRhinoLeaf(spec, brep));
        }

        return leaves;
    }

    private static Brep BuildSolid(CommonTrussSoffitLeafSpec spec, double scale, double tolerance)
    {
        // A polygon needs at least three points to enclose an area that can be extruded and
        // capped.
        if (spec.BasePolygon.Count < 3)
        {
            throw new InvalidOperationException(spec.Name + " requires at least three polygon points.");
        }

        Point3d[] basePoints = spec.BasePolygon
            .Select(p => new Point3d(p.X * scale, p.Y * scale, p.Z * scale))
            .ToArray();
        if (basePoints.Any(p => !p.IsValid))
        {
            throw new InvalidOperationException(spec.Name + " contains a non-finite polygon point.");
        }

        // The capacity is one more than the point count to hold the repeated closing point.
        Polyline polyline = new(basePoints.Length + 1);
        foreach (Point3d point in basePoints)
        {
            polyline.Add(point);
        }
        polyline.Add(basePoints[0]);
        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException("Rhino could not form the closed " + spec.Name + " polygon.");
        }

        Vector3d extrusion = new(
            spec.Extrusion.X * scale,
            spec.Extrusion.Y * scale,
            spec.Extrusion.Z * scale);
        // Comparing the squared length with tolerance squared avoids a square root. For example,
        // with tolerance 0.01, any vector shorter than 0.01 model units is rejected.
        if (!extrusion.IsValid || extrusion.SquareLength <= tolerance * tolerance)
        {
            throw new InvalidOperationException(spec.Name + " has no valid extrusion vector.");
        }

        using PolylineCurve curve = new(polyline);
        // Unlike roof sheathing, the direction comes from the spec, so leaves can extrude along
        // any axis.
        Surface? surface = Surface.CreateExtrusion(curve, extrusion);
        if (surface is null)
        {
            throw new InvalidOperationException("Rhino could not extrude " + spec.Name + ".");
        }

        Brep polySurface = surface.ToBrep();
        if (polySurface is null || !polySurface.IsValid)
        {
            throw new InvalidOperationException("Rhino could not create the " + spec.Name + " Brep.");
        }

        // Only planar ends can be capped, so a non-planar base polygon leaves the Brep open and
        // the IsSolid check throws.
        Brep? solid = polySurface.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException("Rhino could not cap " + spec.Name + " as a closed solid.");
        }

        return solid;
    }

    private static void AttachMetadata(Brep brep, CommonTrussSoffitLeafSpec spec)
    {
        // Kind is stored under the object-type key, which the presentation reader accepts only as
        // FINISH_FASCIA or SOFFIT.
        brep.SetUserString("talbelix_object_type", spec.Kind);
        brep.SetUserString("talbelix_soffit_name", spec.Name);
        brep.SetUserString("talbelix_material_id", spec.MaterialId);
        brep.SetUserString("talbelix_side", spec.Side);
        brep.SetUserString("talbelix_location", spec.Location);
        // The polygon is stored in inches as "x,y,z" tokens joined by ';', using round-trip
        // formatting.
        brep.SetUserString(
            "talbelix_base_polygon_inches",
            string.Join(";", spec.BasePolygon.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.X:R},{p.Y:R},{p.Z:R}"))));
        // The extrusion is stored as a comma-separated triple in inches, the form TryVector
        // parses; only its direction matters when choosing mapping axes, so the units do not.
        brep.SetUserString(
            "talbelix_extrusion_inches",
            string.Create(CultureInfo.InvariantCulture, $"{spec.Extrusion.X:R},{spec.Extrusion.Y:R},{spec.Extrusion.Z:R}"));
    }
}
