/*
 * Turns a Common Truss payload into Rhino geometry for a single Fink wedge truss. It first rejects
 * parameter combinations the wedge framing does not handle. It then takes member profiles in
 * inches from FinkWedgeCalculator, scales them to model units and extrudes each one through the
 * ply thickness. The instance transform first applies a build offset (one ply along Y, butt cut
 * along Z) and then maps local X and Y onto the placement's span and building axes.
 * SyncPlacementFromInstance removes that same offset from an instance's transform to recover the
 * four corners. The two offsets must stay identical for the round trip to hold.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal static class WedgeFinkRhinoGeometry
{
    public const string GeometryState = "PHASE2_FINK_WEDGE_SINGLE_TRUSS";

    public static WedgeFinkRhinoBuild Build(
        CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);
        CommonTrussParameters parameters = payload.Parameters;
        // Option values are compared ignoring case, and any other value throws before any geometry
        // is calculated.
        if (!string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("WEDGE Fink framing requires Raised Heel = YES.");
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("WEDGE Fink framing requires Gable End Trusses = NO.");
        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("WEDGE Fink framing requires Advanced Roof Options = NO.");

        FinkWedgeGeometry fink = FinkWedgeCalculator.Calculate(parameters);
        // Factor from inches to model units. For a model in feet it is 1/12, so a 1.5 in ply
        // becomes 0.125.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;
        // Geometry and attributes are filled in step, so index i of each list describes the same
        // member.
        List<GeometryBase> geometry = new(fink.NormalMembers.Count);
        List<ObjectAttributes> attributes = new(fink.NormalMembers.Count);
        foreach (CommonTrussMemberProfile member in fink.NormalMembers)
        {
            geometry.Add(CreateMember(member, ply, scale));
            attributes.Add(new ObjectAttributes { Name = member.Name });
        }

        // Span is rounded half away from zero, so 300.5 in gives the label "301".
        string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // Local time to the second: two builds in the same second share an assembly name, and the
        // definition name stays distinct only through the assembly id.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // The "N" format writes the id as 32 hex digits without hyphens.
        string definitionName = $"FINK_TRUSS_WEDGE_{spanLabel}_{stamp}_{assemblyId:N}";
        string assemblyName = "TRUSS_ASSEMBLY_" + stamp;
        return new WedgeFinkRhinoBuild(
            fink, geometry, attributes,
            CreateInstanceTransform(payload.Placement, parameters, fink, units),
            definitionName, assemblyName);
    }

    public static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement, CommonTrussParameters parameters,
        FinkWedgeGeometry fink, UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(fink);
        Transform placementTransform = CreatePlacementTransform(placement);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform buildOffset = Transform.Translation(
            0, parameters.PlyThicknessInches * scale, fink.ButtCutInches * scale);
        // Rhino applies the right operand first, so the build offset is applied in local space
        // before placement.
        return placementTransform * buildOffset;
    }

    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance, CommonTrussParameters parameters, UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);
        FinkWedgeGeometry fink = FinkWedgeCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform inverseBuildOffset = Transform.Translation(
            0, -parameters.PlyThicknessInches * scale, -fink.ButtCutInches * scale);
        // Multiplying by the inverse offset on the right cancels the offset that
        // CreateInstanceTransform applied first, leaving the placement transform.
        Transform placementTransform = instance.InstanceXform * inverseBuildOffset;

        // Local corners lie at span and building length along the unit axes. FrontRight is
        // therefore rebuilt at the truss span, not at the originally picked point.
        double span = parameters.SpanInches * scale;
        double building = parameters.BuildingLengthInches * scale;
        Point3d frontLeft = TransformPoint(Point3d.Origin, placementTransform);
        Point3d frontRight = TransformPoint(new Point3d(span, 0, 0), placementTransform);
        Point3d rearLeft = TransformPoint(new Point3d(0, building, 0), placementTransform);
        Point3d rearRight = TransformPoint(new Point3d(span, building, 0), placementTransform);

        Vector3d span2 = frontRight - frontLeft;
        span2.Z = 0;
        Vector3d depth2 = rearLeft - frontLeft;
        depth2.Z = 0;
        // +1 when the building axis turns counter-clockwise from the span axis seen from above. A
        // zero cross product (parallel axes) also yields +1.
        double orientation = Vector3d.CrossProduct(span2, depth2).Z >= 0 ? 1 : -1;

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = orientation
        };
    }

    private static Extrusion CreateMember(CommonTrussMemberProfile profile, double ply, double scale)
    {
        // At least three points are needed for a closed area.
        if (profile.Points.Count < 3)
            throw new CommonTrussCalculationException("Fink member " + profile.Name + " does not contain a valid closed profile.");
        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
            points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        // Repeating the first point closes the polyline.
        points.Add(points[0]);
        PolylineCurve curve = new(points);
        // The plane's normal is X × (−Z) = +Y, the direction along which the ply-thick extrusion
        // is taken.
        Plane plane = new(new Point3d(0, -ply, 0), Vector3d.XAxis, -Vector3d.ZAxis);
        Extrusion? extrusion = Extrusion.Create(curve, plane, ply, cap: true);
        if (extrusion == null || !extrusion.IsValid)
            throw new CommonTrussCalculationException("Rhino could not create the " + profile.Name + " Fink member extrusion.");
        return extrusion;
    }

    /// <summary>
    /// Builds a matrix whose columns are the flattened unit span axis, the unit building axis and
    /// world Z, translated to FrontLeft. The axes need not be perpendicular. For example, FrontLeft
    /// (10,5,0) with FrontRight (10,20,0) gives span (0,1,0), so local (1,0,0) maps to (10,6,0).
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d frontLeft = ToRhino(placement.FrontLeft);
        Vector3d span = ToRhino(placement.FrontRight!) - frontLeft;
        span.Z = 0;
        // Unitize fails on a zero vector, for example when FrontRight lies straight above
        // FrontLeft.
        if (!span.Unitize()) throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
        Vector3d depth = ToRhino(placement.RearLeft!) - frontLeft;
        depth.Z = 0;
        if (!depth.Unitize()) throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
        Transform transform = Transform.Identity;
        transform.M00 = span.X; transform.M01 = depth.X; transform.M02 = 0; transform.M03 = frontLeft.X;
        transform.M10 = span.Y; transform.M11 = depth.Y; transform.M12 = 0; transform.M13 = frontLeft.Y;
        transform.M20 = 0; transform.M21 = 0; transform.M22 = 1; transform.M23 = frontLeft.Z;
        return transform;
    }

    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        // Point3d is a struct, so this transforms the local copy, which is then returned.
        point.Transform(transform);
        return point;
    }
    private static Point3d ToRhino(CommonPoint3 point) => new(point.X, point.Y, point.Z);
    private static CommonPoint3 ToCommon(Point3d point) => new(point.X, point.Y, point.Z);
}
