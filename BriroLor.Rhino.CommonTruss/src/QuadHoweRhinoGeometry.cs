/*
 * Converts a Quad Howe truss payload into Rhino geometry and reads placement back from a placed
 * block. Build checks the payload flags, gets member profiles from QuadHoweCalculator, scales them
 * from inches to model units, and extrudes each one by one ply thickness. It also builds a block
 * name and an instance transform from the stored footprint corners. SyncPlacementFromInstance
 * reverses that transform on a placed instance to recover the four corners and their handedness.
 * Both paths recompute the geometry from the parameters, so ply and butt cut must agree between
 * build and sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class QuadHoweRhinoGeometry
{
    public static QuadHoweRhinoBuild Build(CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // Only a payload with both options equal to "NO", ignoring case, is accepted; any other
        // value, including null, throws before any geometry is computed.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("Quad Howe normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("Quad Howe normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");

        QuadHoweGeometry geometry = QuadHoweCalculator.Calculate(parameters);
        // Factor from inches to document units; for a document in feet it is 1/12.
        double inchToModel = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * inchToModel;
        List<GeometryBase> members = new List<GeometryBase>(geometry.NormalMembers.Count);

        foreach (CommonTrussMemberProfile member in geometry.NormalMembers)
            members.Add(CreateMember(member, ply, inchToModel));

        // Rounds half away from zero in invariant culture, so a span of 240.5 gives "241".
        string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        // Local time to the second; the assembly id appended to the block name keeps two builds in
        // the same second distinct.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // An unrecognized heel type throws, so each new heel type needs a case here.
        string heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException("Unsupported Quad Howe heel type: " + geometry.HeelType + ".")
        };
        string blockName = "QUADHOWE_TRUSS" + heelSuffix + "_" + spanLabel + "_" + timestamp + "_" + assemblyId.ToString("N");
        string assemblyName = "TRUSS_ASSEMBLY_" + timestamp;
        Transform instanceTransform = CreateInstanceTransform(payload.Placement, parameters, geometry.ButtCutInches, units);
        return new QuadHoweRhinoBuild(geometry, members, instanceTransform, blockName, assemblyName);
    }

    public static CommonTrussPlacementData SyncPlacementFromInstance(InstanceObject instance, CommonTrussParameters parameters, UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        QuadHoweGeometry geometry = QuadHoweCalculator.Calculate(parameters);
        double inchToModel = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // Inverse of the alignment in CreateInstanceTransform, with negated ply and butt-cut
        // offsets.
        Transform layoutAlignment = Transform.Translation(0, -parameters.PlyThicknessInches * inchToModel, -geometry.ButtCutInches * inchToModel);
        // Rhino applies the right-hand factor first, so instance = placement × alignment becomes
        // instance × alignment⁻¹ = placement.
        Transform placementTransform = instance.InstanceXform * layoutAlignment;

        double span = parameters.SpanInches * inchToModel;
        double building = parameters.BuildingLengthInches * inchToModel;
        // The corners are images of the local rectangle, span by building length, at Z 0.
        Point3d origin = TransformPoint(Point3d.Origin, placementTransform);
        Point3d spanPoint = TransformPoint(new Point3d(span, 0, 0), placementTransform);
        Point3d buildingPoint = TransformPoint(new Point3d(0, building, 0), placementTransform);
        Point3d farCorner = TransformPoint(new Point3d(span, building, 0), placementTransform);
        Vector3d span2d = spanPoint - origin;
        // Dropping Z makes the handedness depend only on the plan view.
        span2d.Z = 0;
        Vector3d building2d = buildingPoint - origin;
        building2d.Z = 0;
        // A span along +X and a building along +Y give +1, a mirrored layout gives -1, and
        // collinear axes count as +1.
        double sign = Vector3d.CrossProduct(span2d, building2d).Z >= 0 ? 1 : -1;

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(origin),
            FrontRight = ToCommon(spanPoint),
            RearRight = ToCommon(farCorner),
            RearLeft = ToCommon(buildingPoint),
            OrientationSign = sign
        };
    }

    private static Extrusion CreateMember(CommonTrussMemberProfile profile, double ply, double scale)
    {
        // Fewer than three points cannot enclose an area.
        if (profile.Points.Count < 3)
            throw new CommonTrussCalculationException("Quad Howe member " + profile.Name + " does not contain a valid closed profile.");

        List<Point3d> points = new List<Point3d>(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
            points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        // Repeating the first point closes the polyline.
        points.Add(points[0]);

        PolylineCurve curve = new PolylineCurve(points);
        // The plane normal is X × (-Z) = +Y, so the extrusion fills Y from -ply to 0.
        Plane plane = new Plane(new Point3d(0, -ply, 0), Vector3d.XAxis, -Vector3d.ZAxis);
        Extrusion extrusion = Extrusion.Create(curve, plane, ply, true);
        if (extrusion is null || !extrusion.IsValid)
            throw new CommonTrussCalculationException("Rhino could not create the " + profile.Name + " Quad Howe member extrusion.");
        return extrusion;
    }

    private static Transform CreateInstanceTransform(CommonTrussPlacementData placement, CommonTrussParameters parameters, double buttCutInches, UnitSystem units)
    {
        Transform placementTransform = CreatePlacementTransform(placement);
        double inchToModel = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform layoutAlignment = Transform.Translation(
            0,
            parameters.PlyThicknessInches * inchToModel,
            buttCutInches * inchToModel);
        // The alignment is applied first: it raises the member by the butt cut and shifts it +ply
        // in Y, so it occupies 0 to ply. Placement then maps it to world space.
        return placementTransform * layoutAlignment;
    }

    /// <summary>
    /// Columns are the unit plan span and building axes, with FrontLeft as the translation, and Z
    /// stays vertical. RearRight is not read.
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        Vector3d span = ToRhino(placement.FrontRight) - origin;
        span.Z = 0;
        // Unitize fails on a zero-length plan vector, for example when FrontRight lies directly
        // above FrontLeft.
        if (!span.Unitize())
            throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");

        Vector3d building = ToRhino(placement.RearLeft) - origin;
        building.Z = 0;
        if (!building.Unitize())
            throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");

        Transform transform = Transform.Identity;
        transform.M00 = span.X;
        transform.M01 = building.X;
        transform.M02 = 0;
        transform.M03 = origin.X;
        transform.M10 = span.Y;
        transform.M11 = building.Y;
        transform.M12 = 0;
        transform.M13 = origin.Y;
        transform.M20 = 0;
        transform.M21 = 0;
        transform.M22 = 1;
        transform.M23 = origin.Z;
        return transform;
    }

    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        // Point3d is a struct, so only this copy is transformed and the caller's point is
        // unchanged.
        point.Transform(transform);
        return point;
    }

    private static Point3d ToRhino(CommonPoint3 point) => new Point3d(point.X, point.Y, point.Z);
    private static CommonPoint3 ToCommon(Point3d point) => new CommonPoint3(point.X, point.Y, point.Z);
}
