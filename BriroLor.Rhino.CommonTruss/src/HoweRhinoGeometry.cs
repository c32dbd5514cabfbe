/*
 * Turns a frozen Common Truss payload into extruded Howe truss members with block and assembly
 * names, and turns a placed instance back into placement corners. Build refuses payloads whose
 * gable end and advanced roof flags are not "NO", takes inch profiles from HoweCalculator and
 * scales every length into document units. The instance transform places a (0, ply, butt cut)
 * shift inside the placement frame. SyncPlacementFromInstance applies the opposite shift before
 * mapping corners, so the two shifts stay paired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class HoweRhinoGeometry
{
    public static HoweRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        global::Rhino.UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Howe normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Howe normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        HoweGeometry geometry = HoweCalculator.Calculate(parameters);

        // RhinoMath.UnitScale gives the inch-to-document factor; with feet as units it is 1/12, so
        // a 144 inch span becomes 12.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;
        List<GeometryBase> allGeometry = new(geometry.NormalMembers.Count);

        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            allGeometry.Add(CreateMember(profile, ply, scale));
        }

        // A 300.4 inch span rounds to "300" and 300.5 to "301", since halves go away from zero.
        string spanLabel = Math.Round(
            parameters.SpanInches,
            MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

        // The timestamp only resolves to the second, so builds made in the same second share it.
        // The assembly id keeps the definition name unique, but the assembly name is the same for
        // those builds.
        string timestamp = DateTime.Now.ToString(
            "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture);

        // Slider 2x4 and 2x6 both map to "_SLIDER"; an unknown heel string stops the build with an
        // exception.
        string heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Howe heel type: {geometry.HeelType}.")
        };

        // A VERTICAL heel on a 300.4 inch span yields HOWE_TRUSS_VERT_300_, the second-resolution
        // timestamp, and the id in "N" form, 32 hex digits.
        string definitionName =
            $"HOWE_TRUSS{heelSuffix}_{spanLabel}_{timestamp}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{timestamp}";

        return new HoweRhinoBuild(
            geometry,
            allGeometry,
            CreateInstanceTransform(
                payload.Placement,
                parameters,
                geometry.ButtCutInches,
                units),
            definitionName,
            assemblyName);
    }

    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        global::Rhino.UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        HoweGeometry geometry = HoweCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // The negative shift cancels the positive one in CreateInstanceTransform, so an instance
        // left where it was built maps the local origin back to FrontLeft.
        Transform source = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * scale,
            -geometry.ButtCutInches * scale);
        Transform world = instance.InstanceXform * source;

        // The calculator is run only for ButtCutInches; span and building length are scaled so the
        // four corners land at those distances along the frame axes.
        double span = parameters.SpanInches * scale;
        double building = parameters.BuildingLengthInches * scale;

        Point3d frontLeft = TransformPoint(Point3d.Origin, world);
        Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), world);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, building, 0.0), world);
        Point3d rearRight = TransformPoint(
            new Point3d(span, building, 0.0),
            world);

        Vector3d spanAxis = frontRight - frontLeft;
        spanAxis.Z = 0.0;
        Vector3d buildingAxis = rearLeft - frontLeft;
        buildingAxis.Z = 0.0;
        // The Z of the plan-view cross product says which side of the span axis the building axis
        // lies on: +1 for counterclockwise, -1 for clockwise, and +1 when they are parallel.
        double orientation = Vector3d.CrossProduct(spanAxis, buildingAxis).Z >= 0.0
            ? 1.0
            : -1.0;

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = orientation
        };
    }

    /// <summary>
    /// The three-point minimum is checked before scaling; each inch point (X, Z) becomes (X·scale,
    /// -ply, Z·scale), and the first point is appended so the polyline closes.
    /// </summary>
    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Howe member {profile.Name} does not contain a valid closed profile.");
        }

        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 p in profile.Points)
        {
            points.Add(new Point3d(p.X * scale, -ply, p.Z * scale));
        }

        points.Add(points[0]);

        var curve = new PolylineCurve(points);
        // This plane's normal is +Y, so the member fills y from -ply to 0 and sits flush against
        // the plane y = 0.
        var plane = new Plane(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);

        // The true argument caps the ends; a null or invalid extrusion raises an exception naming
        // the member.
        Extrusion? extrusion = Extrusion.Create(curve, plane, ply, true);

        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create the {profile.Name} Howe member extrusion.");
        }

        return extrusion;
    }

    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        global::Rhino.UnitSystem units)
    {
        Transform placementXform = CreatePlacementTransform(placement);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);

        // Lifting by the butt cut and pushing by ply happens in frame coordinates before the
        // placement matrix rotates and moves the block.
        Transform source = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * scale,
            buttCutInches * scale);

        return placementXform * source;
    }

    private static Transform CreatePlacementTransform(
        CommonTrussPlacementData placement)
    {
        // The Z parts of both axes are dropped before Unitize, so the frame stays level;
        // coincident or vertically stacked corners make an axis zero and throw.
        Point3d p0 = ToRhino(placement.FrontLeft);
        Vector3d xAxis = ToRhino(placement.FrontRight) - p0;
        xAxis.Z = 0.0;
        if (!xAxis.Unitize())
        {
            throw new CommonTrussCalculationException(
                "The Common Truss placement span axis is invalid.");
        }

        Vector3d yAxis = ToRhino(placement.RearLeft) - p0;
        yAxis.Z = 0.0;
        if (!yAxis.Unitize())
        {
            throw new CommonTrussCalculationException(
                "The Common Truss placement building axis is invalid.");
        }

        // Resulting map: local (x, y, z) goes to FrontLeft + x·span axis + y·building axis +
        // z·world Z; the two axes are not made perpendicular here.
        var transform = Transform.Identity;
        transform.M00 = xAxis.X;
        transform.M01 = yAxis.X;
        transform.M02 = 0.0;
        transform.M03 = p0.X;
        transform.M10 = xAxis.Y;
        transform.M11 = yAxis.Y;
        transform.M12 = 0.0;
        transform.M13 = p0.Y;
        transform.M20 = 0.0;
        transform.M21 = 0.0;
        transform.M22 = 1.0;
        transform.M23 = p0.Z;
        return transform;
    }

    /// <summary>
    /// Point3d is a value type, so the transform is applied to a copy and the copy is returned.
    /// </summary>
    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        point.Transform(transform);
        return point;
    }

    private static Point3d ToRhino(CommonPoint3 point)
    {
        return new Point3d(point.X, point.Y, point.Z);
    }

    private static CommonPoint3 ToCommon(Point3d point)
    {
        return new CommonPoint3(point.X, point.Y, point.Z);
    }
}
