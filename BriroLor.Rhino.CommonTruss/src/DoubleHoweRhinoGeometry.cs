/*
 * Builds the Rhino side of a Double Howe truss: one extruded solid per calculated member, block
 * and assembly names, and an instance transform from the stored placement; it also derives
 * placement corners back from a placed instance. Parameters pass through DoubleHoweCalculator once
 * per call in inches, and each length is scaled to document units before use. The instance
 * transform is the placement frame times a (0, ply, buttCut) shift, and syncing multiplies by the
 * opposite shift, so both calls share one frame.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal static class DoubleHoweRhinoGeometry
{
    public static DoubleHoweRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // Null or any text other than NO, in any letter case, fails here, so unsupported flag
        // values stop the build before the calculator is called.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Double Howe normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Double Howe normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        DoubleHoweGeometry geometry = DoubleHoweCalculator.Calculate(parameters);
        // Multiplying an inch value by this gives document units; in feet it is 1/12, so a 1.5 in
        // ply is 0.125 ft.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;

        List<GeometryBase> members = new(geometry.NormalMembers.Count);
        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            members.Add(CreateMember(profile, ply, scale));
        }

        // Midpoint values round away from zero, so a 240.5 in span labels as "241"; invariant
        // culture keeps the digits plain.
        string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // Shared with the assembly name; the same second gives the same assembly name.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        string heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException(
                "Unsupported Double Howe heel type: " + geometry.HeelType + "."),
        };

        string blockName = $"DOUBLEHOWE_TRUSS{heelSuffix}_{spanLabel}_{timestamp}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{timestamp}";
        Transform instanceTransform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);

        return new DoubleHoweRhinoBuild(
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

        DoubleHoweGeometry geometry = DoubleHoweCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;
        double buttCut = geometry.ButtCutInches * scale;
        double span = parameters.SpanInches * scale;
        double building = parameters.BuildingLengthInches * scale;

        // InstanceXform equals the placement times the (0, ply, buttCut) shift, so applying the
        // reverse shift on the right leaves the placement frame along with any later edits to the
        // instance.
        Transform localToReference = Transform.Translation(0.0, -ply, -buttCut);
        Transform placementTransform = instance.InstanceXform * localToReference;

        // The four corners are regenerated from SpanInches and BuildingLengthInches in the
        // recovered frame, so changed parameters resize the footprint.
        Point3d frontLeft = TransformPoint(Point3d.Origin, placementTransform);
        Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), placementTransform);
        Point3d rearRight = TransformPoint(new Point3d(span, building, 0.0), placementTransform);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, building, 0.0), placementTransform);

        Vector3d spanAxis = frontRight - frontLeft;
        spanAxis.Z = 0.0;
        Vector3d buildingAxis = rearLeft - frontLeft;
        buildingAxis.Z = 0.0;
        // Only the Z of the flattened cross product matters: it is positive when the building axis
        // runs counterclockwise from the span axis seen from +Z, negative for a mirrored instance,
        // and a degenerate zero yields +1.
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
        // A closed profile needs at least three points; fewer throws with the member name.
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                "Double Howe member " + profile.Name + " does not contain a valid closed profile.");
        }

        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            // Each 2D point keeps X and uses Z as height; all points sit at y = -ply, the
            // extrusion's start plane.
            points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        }

        points.Add(points[0]);
        PolylineCurve curve = new(points);
        // The normal +Y from X × -Z sends the ply depth toward +Y, ending at y = 0.
        Plane plane = new(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);

        // Capping makes each member a closed solid; null or invalid output from Rhino throws.
        Extrusion extrusion = Extrusion.Create(curve, plane, ply, true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                "Rhino could not create the " + profile.Name + " Double Howe member extrusion.");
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
        // This shift runs before the placement, so the -ply to 0 depth becomes 0 to ply and
        // heights rise by the butt cut; with a 3 in butt cut, profile Z = -3 sits at FrontLeft's
        // Z.
        Transform localToReference = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * scale,
            buttCutInches * scale);

        return placementTransform * localToReference;
    }

    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        // Each axis loses its Z before unitizing, so a sloped placement edge still gives a level
        // axis; a zero-length axis makes Unitize fail and throws.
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

        // World Z stays the third column and FrontLeft the translation; e.g. FrontLeft (100, 50,
        // 8) and FrontRight (340, 50, 8) give span column (1, 0, 0) and offset (100, 50, 8).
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
    /// Point3d is a value type, so the caller's point keeps its coordinates.
    /// </summary>
    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        point.Transform(transform);
        return point;
    }

    private static Point3d ToRhino(CommonPoint3 point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// No unit conversion happens in either direction, so corners stay in document units.
    /// </summary>
    private static CommonPoint3 ToCommon(Point3d point) => new(point.X, point.Y, point.Z);
}
