/*
 * Two static builders, one for Penta Howe trusses and one for Quad Fink trusses, turn a common
 * truss payload into Rhino extrusions plus a placement transform, and turn a placed instance back
 * into footprint corners. Build checks two parameter flags, runs the matching calculator, extrudes
 * each member profile to ply thickness in document units, composes an identifier family and an
 * assembly name, and maps the placement corners into a transform. SyncPlacementFromInstance undoes
 * the platform offset that Build applies and reads the four footprint corners and an orientation
 * sign from the instance transform. The two classes have the same structure and differ in
 * calculator, result type, identifier prefix and message text.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Stateless: every input arrives through method arguments, so calls do not depend on one another.
/// </summary>
internal static class PentaHoweRhinoGeometry
{
    /// <summary>
    /// Member geometry is made in a canonical frame (span along X, ply along Y, height along Z) and
    /// is not moved; the returned transform carries it to the placement, so callers apply it when
    /// inserting the instance.
    /// </summary>
    public static PentaHoweRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // string.Equals returns false for a null flag, so a null value throws just like any value
        // other than "NO" in any letter case.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Penta Howe normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Penta Howe normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        PentaHoweGeometry geometry = PentaHoweCalculator.Calculate(parameters);
        // Factor from inches to document units; for millimetres it is 25.4, so a 1.5 inch ply
        // becomes 38.1.
        double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * unitScale;

        // Members keep the calculator's NormalMembers order, and any profile that cannot be
        // extruded aborts the whole build.
        List<GeometryBase> members = new(geometry.NormalMembers.Count);
        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            members.Add(CreateMember(profile, ply, unitScale));
        }

        // Rounded in inches, not document units: 287.5 becomes "288" and 287.4 becomes "287".
        string spanToken = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // Local time to the second; two builds in the same second share it, so only assemblyId
        // keeps idFamily distinct, and assemblyName can repeat.
        string dateTimeToken = DateTime.Now.ToString(
            "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture);
        // Both slider heels share one suffix, so the heel width is not recoverable from the
        // identifier. Example: WEDGE with span 288 gives
        // "PENTAHOWE_TRUSS_WEDGE_288_<timestamp>_<32 hex digits>".
        string heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Penta Howe heel type: {geometry.HeelType}."),
        };
        string idFamily = $"PENTAHOWE_TRUSS{heelSuffix}_{spanToken}_{dateTimeToken}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{dateTimeToken}";
        Transform instanceTransform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);
        return new PentaHoweRhinoBuild(geometry, members, instanceTransform, idFamily, assemblyName);
    }

    /// <summary>
    /// Parameters must match those used at build time, because the butt cut is recomputed from
    /// them; otherwise the offset removed here differs from the one added and the corners shift.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        PentaHoweGeometry geometry = PentaHoweCalculator.Calculate(parameters);
        double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // Exact inverse of the fromPlatformAxis translation in CreateInstanceTransform, so for an
        // instance made by Build the product equals the placement transform.
        Transform platformToCanonical = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * unitScale,
            -geometry.ButtCutInches * unitScale);
        Transform instanceTransform = instance.InstanceXform * platformToCanonical;

        double spanRhino = parameters.SpanInches * unitScale;
        double buildingRhino = parameters.BuildingLengthInches * unitScale;

        // Corners of the span by building-length rectangle at Z = 0. RearRight comes from the
        // transform, not from the other three corners.
        Point3d frontLeft = TransformPoint(new Point3d(0.0, 0.0, 0.0), instanceTransform);
        Point3d frontRight = TransformPoint(new Point3d(spanRhino, 0.0, 0.0), instanceTransform);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, buildingRhino, 0.0), instanceTransform);
        Point3d rearRight = TransformPoint(new Point3d(spanRhino, buildingRhino, 0.0), instanceTransform);

        // Z is zeroed so the sign depends on the plan view only. Span along +X with building along
        // +Y gives +1; building along -Y, as in a mirrored instance, gives -1. A degenerate zero
        // cross product counts as +1.
        Vector3d spanVector = frontRight - frontLeft;
        spanVector.Z = 0.0;
        Vector3d buildingVector = rearLeft - frontLeft;
        buildingVector.Z = 0.0;
        double orientationSign = Vector3d.CrossProduct(spanVector, buildingVector).Z >= 0.0 ? 1.0 : -1.0;

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = orientationSign,
        };
    }

    /// <summary>
    /// A profile lies in the X/Z elevation plane in inches. Fewer than three points cannot close an
    /// area, so it throws.
    /// </summary>
    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Penta Howe member {profile.Name} does not contain a valid closed profile.");
        }

        List<Point3d> polygon = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            polygon.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        }

        // Repeating the first point closes the polyline, which a capped extrusion needs.
        polygon.Add(polygon[0]);
        var curve = new PolylineCurve(polygon);
        // XAxis crossed with -ZAxis is +Y, so the plane normal points +Y. The extrusion grows
        // along that normal from y = -ply to y = 0.
        var plane = new Plane(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);
        Extrusion? extrusion = Extrusion.Create(curve, plane, ply, cap: true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create the {profile.Name} Penta Howe member extrusion.");
        }

        return extrusion;
    }

    /// <summary>
    /// The translation is applied first, in the local frame. With a 1.5 inch ply, a 3 inch butt cut
    /// and millimetre units, it shifts by (0, 38.1, 76.2) before placement, putting the member at y
    /// 0 to ply and raising it by the butt cut.
    /// </summary>
    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        UnitSystem units)
    {
        Transform placementTransform = CreatePlacementTransform(placement);
        double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var fromPlatformAxis = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * unitScale,
            buttCutInches * unitScale);
        return placementTransform * fromPlatformAxis;
    }

    /// <summary>
    /// Axes are unitized, so corner distances set only direction; footprint size comes from the
    /// parameters. The axes are not made perpendicular, and non-perpendicular corners give a
    /// sheared frame. Only FrontLeft contributes a Z value.
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        Vector3d xAxis = ToRhino(placement.FrontRight) - origin;
        xAxis.Z = 0.0;
        // Unitize fails on a zero vector, for example when FrontRight sits directly above
        // FrontLeft.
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

        // Columns hold the X axis, the Y axis, world Z and the origin. FrontLeft (10,5,0) with
        // FrontRight (30,5,2) gives an X column of (1,0,0), because the rise of 2 is dropped.
        var transform = Transform.Identity;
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
    /// Point3d is a struct, so the parameter copy is transformed and returned, and the caller's
    /// point is untouched.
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

/// <summary>
/// Follows PentaHoweRhinoGeometry step for step; a change to one class needs the same change in the
/// other to keep both truss types consistent.
/// </summary>
internal static class QuadFinkRhinoGeometry
{
    /// <summary>
    /// Same flag checks, member extrusion, naming and transform as the Penta Howe build, with the
    /// Quad Fink calculator and a QUADFINK_TRUSS prefix.
    /// </summary>
    public static QuadFinkRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // A null or non-"NO" gable flag throws before any geometry is computed.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Quad Fink normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Quad Fink normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        QuadFinkGeometry geometry = QuadFinkCalculator.Calculate(parameters);
        double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * unitScale;

        List<GeometryBase> members = new(geometry.NormalMembers.Count);
        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            members.Add(CreateMember(profile, ply, unitScale));
        }

        string spanToken = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        string dateTimeToken = DateTime.Now.ToString(
            "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture);
        // An unrecognized heel type throws here, after the members are already extruded, so no
        // partial build is returned.
        string heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException(
                $"Unsupported Quad Fink heel type: {geometry.HeelType}."),
        };
        string idFamily = $"QUADFINK_TRUSS{heelSuffix}_{spanToken}_{dateTimeToken}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{dateTimeToken}";
        Transform instanceTransform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);
        return new QuadFinkRhinoBuild(geometry, members, instanceTransform, idFamily, assemblyName);
    }

    /// <summary>
    /// Recomputes the Quad Fink geometry only to get the butt cut for undoing the platform offset.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        QuadFinkGeometry geometry = QuadFinkCalculator.Calculate(parameters);
        double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // Negated ply and butt cut offsets cancel the translation added in CreateInstanceTransform
        // below.
        Transform platformToCanonical = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * unitScale,
            -geometry.ButtCutInches * unitScale);
        Transform instanceTransform = instance.InstanceXform * platformToCanonical;

        double spanRhino = parameters.SpanInches * unitScale;
        double buildingRhino = parameters.BuildingLengthInches * unitScale;

        Point3d frontLeft = TransformPoint(new Point3d(0.0, 0.0, 0.0), instanceTransform);
        Point3d frontRight = TransformPoint(new Point3d(spanRhino, 0.0, 0.0), instanceTransform);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, buildingRhino, 0.0), instanceTransform);
        Point3d rearRight = TransformPoint(new Point3d(spanRhino, buildingRhino, 0.0), instanceTransform);

        Vector3d spanVector = frontRight - frontLeft;
        spanVector.Z = 0.0;
        Vector3d buildingVector = rearLeft - frontLeft;
        buildingVector.Z = 0.0;
        double orientationSign = Vector3d.CrossProduct(spanVector, buildingVector).Z >= 0.0 ? 1.0 : -1.0;

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = orientationSign,
        };
    }

    /// <summary>
    /// Closed X/Z profile extruded one ply thick along +Y, from y = -ply to 0.
    /// </summary>
    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Quad Fink member {profile.Name} does not contain a valid closed profile.");
        }

        var polygon = new List<Point3d>(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            polygon.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        }

        polygon.Add(polygon[0]);
        var curve = new PolylineCurve(polygon);
        // A normal of +Y makes the positive height ply extrude toward y = 0.
        var plane = new Plane(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);
        Extrusion? extrusion = Extrusion.Create(curve, plane, ply, cap: true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create the {profile.Name} Quad Fink member extrusion.");
        }

        return extrusion;
    }

    /// <summary>
    /// Offset by ply in Y and butt cut in Z, then moved into the placement frame.
    /// </summary>
    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        UnitSystem units)
    {
        Transform placementTransform = CreatePlacementTransform(placement);
        double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var fromPlatformAxis = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * unitScale,
            buttCutInches * unitScale);
        return placementTransform * fromPlatformAxis;
    }

    /// <summary>
    /// Horizontal unit axes from FrontLeft toward FrontRight and RearLeft, with Z kept vertical and
    /// no scaling.
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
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

        var transform = Transform.Identity;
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
    /// Transforms a struct copy and returns it.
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
