/*
 * Turns a Mod Queen truss payload into Rhino solids and a block placement, and reads a placed
 * block back into footprint corners. Build checks two option switches, runs ModQueenCalculator,
 * extrudes each normal member at ply thickness, names the block and composes the placement
 * transform with a butt-cut and ply build offset. SyncPlacementFromInstance recomputes the same
 * geometry, strips that offset from the instance transform and maps the local footprint corners to
 * world points. Both sides must use the same offset and inch-to-model scale, or synced corners
 * drift from the placed block.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class ModQueenRhinoGeometry
{
    /// <summary>
    /// Calculator values are in inches and are multiplied by UnitScale(Inches, units); with units
    /// of Feet the scale is 1/12, so a 0.75-inch ply becomes 0.0625.
    /// </summary>
    public static ModQueenRhinoBuild Build(CommonTrussAssemblyPayload payload, UnitSystem units, Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // The comparison ignores case, and a null option value is not equal to "NO", so it throws
        // here before any geometry is computed.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("Mod Queen normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException("Mod Queen normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        ModQueenGeometry geometry = ModQueenCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double thickness = parameters.PlyThicknessInches * scale;
        List<GeometryBase> geometries = new(geometry.NormalMembers.Count);

        foreach (CommonTrussMemberProfile member in geometry.NormalMembers)
        {
            geometries.Add(CreateMember(member, thickness, scale));
        }

        // The span is rounded to whole inches regardless of model units, for example 288.5 becomes
        // "289".
        string spanCode = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // Local time to the second plus the assembly GUID keep block names unique across repeated
        // builds. The assembly name uses only the timestamp, so two builds in the same second share
        // it.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // Both slider sizes share the "_SLIDER" suffix, so the block name does not distinguish
        // them; an unrecognised heel type throws instead of producing a name.
        string heelCode = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException("Unsupported Mod Queen heel type: " + geometry.HeelType + "."),
        };
        // The "N" format writes the GUID as 32 hex digits without hyphens.
        string blockName = "MODQUEEN_TRUSS" + heelCode + '_' + spanCode + '_' + timestamp + '_' + assemblyId.ToString("N");
        string assemblyName = "TRUSS_ASSEMBLY_" + timestamp;
        Transform transform = CreateInstanceTransform(payload.Placement, parameters, geometry.ButtCutInches, units);
        return new ModQueenRhinoBuild(geometry, geometries, transform, blockName, assemblyName);
    }

    /// <summary>
    /// Recovers the four world-space footprint corners and handedness from an existing block
    /// instance, using the parameters to rebuild the butt-cut and span lengths that the block
    /// itself does not store.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        ModQueenGeometry geometry = ModQueenCalculator.Calculate(parameters);
        double inchScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // Undoes the butt-cut and ply offsets that CreateInstanceTransform applies before
        // placement, so the block's local corners map back onto the footprint and not onto the
        // shifted member origin.
        Transform inverseBuildOffset = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * inchScale,
            -geometry.ButtCutInches * inchScale);
        // Order matters: the reverse offset must be applied in local space first, then the
        // instance transform, mirroring placement * buildOffset at build time.
        Transform geometryTransform = instance.InstanceXform * inverseBuildOffset;

        double span = parameters.SpanInches * inchScale;
        double building = parameters.BuildingLengthInches * inchScale;
        Point3d frontLeft = TransformPoint(Point3d.Origin, geometryTransform);
        Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), geometryTransform);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, building, 0.0), geometryTransform);
        Point3d rearRight = TransformPoint(new Point3d(span, building, 0.0), geometryTransform);

        // Z is dropped so both axes are horizontal, as in CreatePlacementTransform.
        Vector3d spanAxis = frontRight - frontLeft;
        spanAxis.Z = 0.0;
        Vector3d buildingAxis = rearLeft - frontLeft;
        buildingAxis.Z = 0.0;
        // The sign is +1 when the building axis turns counterclockwise from the span axis seen
        // from above, and -1 for a mirrored instance; degenerate, parallel axes give a zero cross
        // product and fall to +1.
        double orientationSign = Vector3d.CrossProduct(spanAxis, buildingAxis).Z >= 0.0 ? 1.0 : -1.0;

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
    /// Profile points are in inches in the truss's X-Z plane; each is scaled and laid on the plane
    /// y = -thickness, and the first point is repeated to close the polyline. Fewer than three
    /// points cannot enclose an area and throw.
    /// </summary>
    private static Extrusion CreateMember(CommonTrussMemberProfile profile, double thickness, double scale)
    {
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException("Mod Queen member " + profile.Name + " does not contain a valid closed profile.");
        }

        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            points.Add(new Point3d(point.X * scale, -thickness, point.Z * scale));
        }

        points.Add(points[0]);
        PolylineCurve outline = new(points);
        // The plane sits at y = -thickness with its normal along +Y (X cross -Z), so extruding by
        // thickness fills y from -thickness to 0. The build offset later moves it forward
        // by one ply.
        Plane profilePlane = new(new Point3d(0.0, -thickness, 0.0), Vector3d.XAxis, -Vector3d.ZAxis);
        // The final true caps both ends, giving a closed solid.
        Extrusion? extrusion = Extrusion.Create(outline, profilePlane, thickness, true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException("Rhino could not create the " + profile.Name + " Mod Queen member extrusion.");
        }

        return extrusion;
    }

    /// <summary>
    /// The offset runs first in local space: it moves members +Y by one ply, so they fill y from 0
    /// to thickness, and raises them by the butt cut before the footprint placement is applied.
    /// </summary>
    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        UnitSystem units)
    {
        Transform placementTransform = CreatePlacementTransform(placement);
        double inchScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform buildOffset = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * inchScale,
            buttCutInches * inchScale);
        return placementTransform * buildOffset;
    }

    /// <summary>
    /// Builds a rigid-looking frame from the footprint corners: unit horizontal span and building
    /// axes as the X and Y columns, world Z as the Z column, and front-left as origin. Only
    /// directions are used, so corner distances do not scale the truss; axes that are not
    /// perpendicular give a sheared transform. Coincident corners fail Unitize and throw, and only
    /// the front-left Z sets the height.
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        Vector3d alongSpan = ToRhino(placement.FrontRight) - origin;
        alongSpan.Z = 0.0;
        if (!alongSpan.Unitize())
        {
            throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
        }

        Vector3d alongBuilding = ToRhino(placement.RearLeft) - origin;
        alongBuilding.Z = 0.0;
        if (!alongBuilding.Unitize())
        {
            throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
        }

        Transform transform = Transform.Identity;
        transform.M00 = alongSpan.X;
        transform.M01 = alongBuilding.X;
        transform.M02 = 0.0;
        transform.M03 = origin.X;
        transform.M10 = alongSpan.Y;
        transform.M11 = alongBuilding.Y;
        transform.M12 = 0.0;
        transform.M13 = origin.Y;
        transform.M20 = 0.0;
        transform.M21 = 0.0;
        transform.M22 = 1.0;
        transform.M23 = origin.Z;
        return transform;
    }

    /// <summary>
    /// Point3d is a struct, so the parameter is a copy; transforming it and returning it leaves the
    /// caller's point unchanged.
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
