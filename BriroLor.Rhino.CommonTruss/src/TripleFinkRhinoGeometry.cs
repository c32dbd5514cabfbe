/*
 * Turns Triple Fink truss parameters and a four-corner placement into Rhino block content. Build
 * checks the payload options, extrudes each inch-based profile from TripleFinkCalculator to ply
 * thickness in document units, names the definition and assembly, and composes the instance
 * transform. SyncPlacementFromInstance runs the reverse path, reading a placed instance's
 * transform back into corners. Both directions share one frame and one stud-face offset, so a
 * change to either in one direction must be mirrored in the other.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class TripleFinkRhinoGeometry
{
    /// <summary>
    /// Builds the member solids, the definition and assembly names, and the transform that lands
    /// the assembly on the placement corners.
    /// </summary>
    public static TripleFinkRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // Only payloads with both options set to NO, compared case-insensitively, are built;
        // anything else throws before any geometry exists.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Triple Fink normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Triple Fink normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        TripleFinkGeometry geometry = TripleFinkCalculator.Calculate(parameters);
        // The calculator works in inches, so every length passes through this factor; a millimeter
        // document gives 25.4, turning a 1.5 in ply into 38.1.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;
        List<GeometryBase> members = new(geometry.NormalMembers.Count);
        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            members.Add(CreateMember(profile, ply, scale));
        }

        // Rounded away from zero, so a 359.5 in span is labeled 360.
        string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // Local time to the second; the assembly id appended to the definition name keeps
        // definition names distinct when two builds share a stamp.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // Both slider sizes share one tag, and an unknown heel type throws here, before the
        // transform is computed.
        string heelTag = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException($"Unsupported Triple Fink heel type: {geometry.HeelType}.")
        };
        string definitionName = $"TRIPLEFINK_TRUSS{heelTag}_{spanLabel}_{stamp}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{stamp}";

        Transform instanceTransform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);

        return new TripleFinkRhinoBuild(
            geometry,
            members,
            instanceTransform,
            definitionName,
            assemblyName);
    }

    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        TripleFinkGeometry geometry = TripleFinkCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform studFaceOffset = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * scale,
            -geometry.ButtCutInches * scale);
        // The negative offset cancels the positive one composed in CreateInstanceTransform,
        // leaving the placement-to-world part, so an unmoved instance maps the origin back to
        // FrontLeft.
        Transform effective = instance.InstanceXform * studFaceOffset;
        double span = parameters.SpanInches * scale;
        double building = parameters.BuildingLengthInches * scale;

        Point3d frontLeft = TransformPoint(Point3d.Origin, effective);
        // The other corners are rebuilt from the parameters' span and building length, not read
        // from stored placement values.
        Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), effective);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, building, 0.0), effective);
        Point3d rearRight = TransformPoint(new Point3d(span, building, 0.0), effective);

        Vector3d spanAxis = frontRight - frontLeft;
        spanAxis.Z = 0.0;
        Vector3d buildingAxis = rearLeft - frontLeft;
        buildingAxis.Z = 0.0;
        // The cross product's Z is positive when the building axis turns counterclockwise from the
        // span axis seen from above; a zero result, as with collinear axes, counts as +1.
        Vector3d normal = Vector3d.CrossProduct(spanAxis, buildingAxis);

        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = normal.Z >= 0.0 ? 1.0 : -1.0
        };
    }

    /// <summary>
    /// The profile lies in the XZ plane at y = -ply; the plane's X axis crossed with -Z gives +Y,
    /// so the capped solid spans y from -ply to 0 until the instance offset moves it to 0..ply.
    /// </summary>
    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        // Fewer than three points cannot enclose an area.
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Triple Fink member {profile.Name} does not contain a valid closed profile.");
        }

        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        }

        points.Add(points[0]);
        PolylineCurve curve = new(points);
        Plane plane = new(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);
        Extrusion? extrusion = Extrusion.Create(curve, plane, ply, true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create the {profile.Name} Triple Fink member extrusion.");
        }

        return extrusion;
    }

    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        UnitSystem units)
    {
        Transform placementToWorld = CreatePlacementTransform(placement);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform localStudFaceOffset = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * scale,
            buttCutInches * scale);
        // The offset is applied first, in local truss space; with ply 1.5 and butt cut 4 in an
        // inch document, local origin lands 1.5 along the building axis and 4 above FrontLeft.
        return placementToWorld * localStudFaceOffset;
    }

    /// <summary>
    /// The axes are unit length, so local lengths are not scaled, but the building axis is not made
    /// perpendicular to the span axis, so a skewed plan gives a sheared frame.
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        Vector3d span = ToRhino(placement.FrontRight) - origin;
        span.Z = 0.0;
        // Unitize fails on a zero vector, such as FrontRight directly above or on FrontLeft.
        if (!span.Unitize())
        {
            throw new CommonTrussCalculationException("The Common Truss placement span axis is invalid.");
        }

        Vector3d building = ToRhino(placement.RearLeft) - origin;
        building.Z = 0.0;
        if (!building.Unitize())
        {
            throw new CommonTrussCalculationException("The Common Truss placement building axis is invalid.");
        }

        // Columns hold the axes and origin; FrontLeft (10,0,5), FrontRight (10,20,5) and RearLeft
        // (-30,0,5) give span (0,1,0) and building (-1,0,0), so local (1,0,0) maps to (10,1,5).
        return Transform.Identity with
        {
            M00 = span.X,
            M01 = building.X,
            M02 = 0.0,
            M03 = origin.X,
            M10 = span.Y,
            M11 = building.Y,
            M12 = 0.0,
            M13 = origin.Y,
            M20 = 0.0,
            M21 = 0.0,
            M22 = 1.0,
            M23 = origin.Z
        };
    }

    /// <summary>
    /// Point3d is a struct, so the parameter is a copy and the caller's point stays unchanged.
    /// </summary>
    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        point.Transform(transform);
        return point;
    }

    private static Point3d ToRhino(CommonPoint3 point) =>
        new(point.X, point.Y, point.Z);

    private static CommonPoint3 ToCommon(Point3d point) =>
        new(point.X, point.Y, point.Z);

}
