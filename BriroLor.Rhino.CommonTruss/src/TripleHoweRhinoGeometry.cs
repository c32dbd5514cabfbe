/*
 * Produces Triple Howe block content with the same payload shape and placement convention as the
 * Fink builder. Build validates the options, turns TripleHoweCalculator's inch profiles into
 * capped extrusions in document units, names the definition and assembly, and composes the
 * placement transform with a stud-face offset. SyncPlacementFromInstance recovers corners from an
 * instance by removing that offset, so both directions must use the same ply thickness and butt
 * cut for a round trip to return the stored FrontLeft.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class TripleHoweRhinoGeometry
{
    public static TripleHoweRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        CommonTrussParameters parameters = payload.Parameters;
        // Case-insensitive, so "no" passes; any other value for either option stops the build with
        // an exception.
        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Triple Howe normal framing currently requires the frozen build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Triple Howe normal framing currently requires the frozen build payload with Advanced Roof Options = NO.");
        }

        TripleHoweGeometry geometry = TripleHoweCalculator.Calculate(parameters);
        // Inches-to-document factor; every calculator length and the ply thickness are multiplied
        // by it.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        double ply = parameters.PlyThicknessInches * scale;
        List<GeometryBase> members = new(geometry.NormalMembers.Count);
        foreach (CommonTrussMemberProfile profile in geometry.NormalMembers)
        {
            members.Add(CreateMember(profile, ply, scale));
        }

        string spanLabel = Math.Round(parameters.SpanInches, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // An unsupported heel type fails here, so no definition name or transform is produced for
        // it.
        string heelTag = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException($"Unsupported Triple Howe heel type: {geometry.HeelType}.")
        };
        // The N format writes the id as 32 hex digits without hyphens.
        string definitionName = $"TRIPLEHOWE_TRUSS{heelTag}_{spanLabel}_{stamp}_{assemblyId:N}";
        string assemblyName = $"TRUSS_ASSEMBLY_{stamp}";

        Transform instanceTransform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);

        return new TripleHoweRhinoBuild(
            geometry,
            members,
            instanceTransform,
            definitionName,
            assemblyName);
    }

    /// <summary>
    /// Inverts the instance transform's stud-face offset to recover corners; corner Z values follow
    /// the instance, while the plan axes are flattened before the orientation test.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        TripleHoweGeometry geometry = TripleHoweCalculator.Calculate(parameters);
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        Transform studFaceOffset = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * scale,
            -geometry.ButtCutInches * scale);
        // Applied right to left: the offset runs first, moving a local point back by -ply in Y and
        // -buttCut in Z, before the instance transform.
        Transform effective = instance.InstanceXform * studFaceOffset;
        double span = parameters.SpanInches * scale;
        double building = parameters.BuildingLengthInches * scale;

        Point3d frontLeft = TransformPoint(Point3d.Origin, effective);
        Point3d frontRight = TransformPoint(new Point3d(span, 0.0, 0.0), effective);
        Point3d rearLeft = TransformPoint(new Point3d(0.0, building, 0.0), effective);
        Point3d rearRight = TransformPoint(new Point3d(span, building, 0.0), effective);

        Vector3d spanAxis = frontRight - frontLeft;
        spanAxis.Z = 0.0;
        Vector3d buildingAxis = rearLeft - frontLeft;
        buildingAxis.Z = 0.0;
        // The sign records which side of the span axis the building axis lies on in plan;
        // collinear axes give zero and count as +1.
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

    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Triple Howe member {profile.Name} does not contain a valid closed profile.");
        }

        List<Point3d> points = new(profile.Points.Count + 1);
        foreach (CommonTrussPoint2 point in profile.Points)
        {
            // Profile X and Z are scaled into document units; every point sits at y = -ply.
            points.Add(new Point3d(point.X * scale, -ply, point.Z * scale));
        }

        // Repeating the first point closes the polyline so the extrusion sees a closed profile.
        points.Add(points[0]);
        PolylineCurve curve = new(points);
        Plane plane = new(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);
        // Height ply along the plane normal (+Y) with caps, giving a solid from y = -ply to y = 0.
        Extrusion? extrusion = Extrusion.Create(curve, plane, ply, true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create the {profile.Name} Triple Howe member extrusion.");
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
        // Shifts the member to y from 0 to ply and raises it by the butt cut before the placement
        // map.
        Transform localStudFaceOffset = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * scale,
            buttCutInches * scale);
        return placementToWorld * localStudFaceOffset;
    }

    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        Point3d origin = ToRhino(placement.FrontLeft);
        Vector3d span = ToRhino(placement.FrontRight) - origin;
        span.Z = 0.0;
        // A zero-length horizontal span, with coincident corners in plan, throws here.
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

        // No scaling terms: unit axes keep local lengths, and Z passes through unchanged apart
        // from the origin's height.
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
    /// The copy made on passing lets the transform act without touching the caller's value.
    /// </summary>
    private static Point3d TransformPoint(Point3d point, Transform transform)
    {
        point.Transform(transform);
        return point;
    }

    /// <summary>
    /// Component-wise copies between the core point type and Rhino's.
    /// </summary>
    private static Point3d ToRhino(CommonPoint3 point) =>
        new(point.X, point.Y, point.Z);

    private static CommonPoint3 ToCommon(Point3d point) =>
        new(point.X, point.Y, point.Z);
}
