/*
 * Turns a Double Fink calculation into capped Rhino solids plus the transform and names for one
 * block instance, and recovers the placement corners from an existing instance. Build checks the
 * payload flags, scales the calculator's inch profiles to document units and extrudes each one to
 * ply depth. CreateInstanceTransform appends a (0, ply, buttCut) offset that
 * SyncPlacementFromInstance removes again, so both share one placement frame. Placement corners
 * are read and written in document units without scaling.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal static class DoubleFinkRhinoGeometry
{
    public static DoubleFinkRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // Compared case-insensitively, so "no" passes; any other value, null included, throws
        // before the calculator runs.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Double Fink normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Double Fink normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        DoubleFinkGeometry geometry = DoubleFinkCalculator.Calculate(parameters);
        // This is the factor from inches to document units, e.g. 25.4 for millimeters, so a 1.5 in
        // ply becomes 38.1 mm.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;

        List<GeometryBase> members = new(geometry.NormalMembers.Count);
        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            members.Add(CreateMember(profile, ply, scale));
        }

        // Rounded half away from zero with invariant formatting, so a 287.5 in span reads "288".
        string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // Local time to the second; the N-formatted assemblyId keeps block names apart within one
        // second, while the assembly name has only the timestamp.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // An unknown heel type throws here, after the members were extruded but before any
        // transform is made.
        string heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException(
                "Unsupported Double Fink heel type: " + geometry.HeelType + "."),
        };

        string blockName = $"DOUBLEFINK_TRUSS{heelSuffix}_{spanLabel}_{timestamp}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{timestamp}";
        Transform instanceTransform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);

        return new DoubleFinkRhinoBuild(
            geometry,
            members,
            instanceTransform,
            blockName,
            assemblyName);
    }

    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        DoubleFinkGeometry geometry = DoubleFinkCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;
        double buttCut = geometry.ButtCutInches * scale;
        double span = parameters.SpanInches * scale;
        double building = parameters.BuildingLengthInches * scale;

        // Cancels the offset CreateInstanceTransform adds, so the product is the placement
        // transform plus any move, rotation or mirror applied to the instance since.
        Transform localToReference = Transform.Translation(0.0, -ply, -buttCut);
        Transform placementTransform = instance.InstanceXform * localToReference;

        // Corners sit span and building length from the origin along the recovered axes, not at
        // the previously stored corners.
        Point3d frontLeft = TransformPoint(Point3d.Origin, placementTransform);
        Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), placementTransform);
        Point3d rearRight = TransformPoint(new Point3d(span, building, 0.0), placementTransform);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, building, 0.0), placementTransform);

        Vector3d spanAxis = frontRight - frontLeft;
        spanAxis.Z = 0.0;
        Vector3d buildingAxis = rearLeft - frontLeft;
        buildingAxis.Z = 0.0;
        // Seen from above, (1,0,0) × (0,1,0) gives Z = 1 and sign +1, a mirrored building axis
        // (0,-1,0) gives -1, and zero counts as +1.
        double cross = Vector3d.CrossProduct(spanAxis, buildingAxis).Z;

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = cross >= 0.0 ? 1.0 : -1.0,
        };
    }

    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        // Fewer than three points bound no area, so the member is rejected by name.
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                "Double Fink member " + profile.Name + " does not contain a valid closed profile.");
        }

        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        }

        // Repeating the first point closes the outline for the capped extrusion.
        points.Add(points[0]);
        PolylineCurve curve = new(points);
        // The plane normal is X × (−Z) = +Y, so the extrusion runs toward +Y over the ply depth.
        Plane plane = new(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);

        // A null or invalid result raises an error naming the member.
        Extrusion extrusion = Extrusion.Create(curve, plane, ply, true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                "Rhino could not create the " + profile.Name + " Double Fink member extrusion.");
        }

        return extrusion;
    }

    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        UnitSystem units)
    {
        Transform placementTransform = CreatePlacementTransform(placement);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // Applied first, this moves the member band from y in [-ply, 0] to [0, ply] and lifts it
        // by the butt cut, so a profile point at Z = -buttCut lands at FrontLeft's height.
        Transform localToReference = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * scale,
            buttCutInches * scale);

        return placementTransform * localToReference;
    }

    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        // Axes are flattened to XY; coincident corners, or corners differing only in Z, give a
        // zero vector, which Unitize rejects.
        Vector3d xAxis = ToRhino(placement.FrontRight) - origin;
        xAxis.Z = 0.0;
        if (!xAxis.Unitize())
        {
            throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
        }

        Vector3d yAxis = ToRhino(placement.RearLeft) - origin;
        yAxis.Z = 0.0;
        if (!yAxis.Unitize())
        {
            throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
        }

        // Columns are the span axis, the building axis, world Z and FrontLeft, so the truss stays
        // upright; a building axis clockwise of the span axis makes the transform mirror.
        Transform transform = Transform.Identity;
        transform.M00 = xAxis.X;
        transform.M01 = yAxis.X;
        transform.M02 = 0.0;
        transform.M03 = origin.X;

        transform.M10 = xAxis.Y;
        transform.M11 = yAxis.Y;
        transform.M12 = 0.0;
        transform.M13 = origin.Y;

        transform.M20 = 0.0;
        transform.M21 = 0.0;
        transform.M22 = 1.0;
        transform.M23 = origin.Z;
        return transform;
    }

    /// <summary>
    /// Point3d is a struct, so only this copy is changed.
    /// </summary>
    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        point.Transform(transform);
        return point;
    }

    private static Point3d ToRhino(CommonPoint3 point) => new(point.X, point.Y, point.Z);

    private static CommonPoint3 ToCommon(Point3d point) => new(point.X, point.Y, point.Z);
}
