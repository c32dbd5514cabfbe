/*
 * Builds a single SLIDER-heel Fink truss as Rhino geometry, and converts between placement corners
 * and a block instance transform. Build checks that the payload asks for a raised heel with no
 * gable end trusses and no advanced roof options, then takes member profiles from
 * FinkSliderCalculator and extrudes each by the ply thickness after scaling from inches to
 * document units. Each extrusion gets a name attribute at the same list index, and the build also
 * carries a definition name, assembly name and instance transform. CreateInstanceTransform and
 * SyncPlacementFromInstance apply the same ply and butt-cut shift in opposite directions, so one
 * undoes the other for identical parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class SliderFinkRhinoGeometry
{
    public const string GeometryState = "PHASE2_FINK_SLIDER_SINGLE_TRUSS";

    public static SliderFinkRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        var parameters = payload.Parameters;

        // All three checks ignore case, and any other value, null included, throws before the
        // calculator runs.
        if (!string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "SLIDER Fink framing requires Raised Heel = YES.");
        }

        if (!string.Equals(parameters.GableEndTrusses, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "SLIDER Fink framing requires Gable End Trusses = NO.");
        }

        if (!string.Equals(parameters.AdvancedRoofOptions, "NO", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "SLIDER Fink framing requires Advanced Roof Options = NO.");
        }

        var fink = FinkSliderCalculator.Calculate(parameters);
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var ply = parameters.PlyThicknessInches * scale;

        // The two lists are filled in step, so geometry[i] and attributes[i] always belong to the
        // same member.
        var geometry = new List<GeometryBase>(fink.NormalMembers.Count);
        var attributes = new List<ObjectAttributes>(fink.NormalMembers.Count);

        foreach (var member in fink.NormalMembers)
        {
            geometry.Add(CreateMember(member, ply, scale));
            attributes.Add(new ObjectAttributes { Name = member.Name });
        }

        // The span is rounded away from zero to a whole number for the definition name, so 287.5
        // becomes "288".
        var spanInteger = Math.Round(
            parameters.SpanInches,
            MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);

        // Local time to the second; two builds in one second share an assembly name, while the
        // assembly id keeps definition names unique.
        var buildTimestamp = DateTime.Now.ToString(
            "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture);

        // Unlike the Queen Post name, the heel part is fixed here; a 240 in span gives
        // FINK_TRUSS_SLIDER_240_, the timestamp, and the id as 32 hex digits.
        var definitionName =
            "FINK_TRUSS_SLIDER_" +
            spanInteger +
            "_" +
            buildTimestamp +
            "_" +
            assemblyId.ToString("N");

        var assemblyName = "TRUSS_ASSEMBLY_" + buildTimestamp;
        var transform = CreateInstanceTransform(payload.Placement, parameters, fink, units);

        return new SliderFinkRhinoBuild(
            fink,
            geometry,
            attributes,
            transform,
            definitionName,
            assemblyName);
    }

    /// <summary>
    /// Composed right to left: definition points first move by the ply thickness in Y and the butt
    /// cut in Z, both scaled from inches, and then go through the placement transform.
    /// </summary>
    public static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        FinkSliderGeometry fink,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(fink);

        var placementTransform = CreatePlacementTransform(placement);
        var inchesToRhino = RhinoMath.UnitScale(UnitSystem.Inches, units);

        var definitionToPlacement = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * inchesToRhino,
            fink.ButtCutInches * inchesToRhino);

        return placementTransform * definitionToPlacement;
    }

    /// <summary>
    /// The calculator is run again only to get the butt cut, so parameters must be the ones the
    /// instance was built with or the recovered corners shift vertically.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        var fink = FinkSliderCalculator.Calculate(parameters);
        var inchesToRhino = RhinoMath.UnitScale(UnitSystem.Inches, units);

        var definitionToPlacement = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * inchesToRhino,
            -fink.ButtCutInches * inchesToRhino);

        // Multiplying by the opposite shift strips the definition offset and leaves the placement
        // transform that CreateInstanceTransform started from.
        var placementTransform = instance.InstanceXform * definitionToPlacement;

        var spanRhino = parameters.SpanInches * inchesToRhino;
        var buildingRhino = parameters.BuildingLengthInches * inchesToRhino;

        // Corners come from the parameters' span and building length, so FrontRight always sits
        // one span along the instance's X direction.
        var frontLeft = TransformPoint(Point3d.Origin, placementTransform);
        var frontRight = TransformPoint(new Point3d(spanRhino, 0.0, 0.0), placementTransform);
        var rearLeft = TransformPoint(new Point3d(0.0, buildingRhino, 0.0), placementTransform);
        var rearRight = TransformPoint(new Point3d(spanRhino, buildingRhino, 0.0), placementTransform);

        var spanVector = frontRight - frontLeft;
        spanVector.Z = 0.0;

        var buildingVector = rearLeft - frontLeft;
        buildingVector.Z = 0.0;

        // A counterclockwise turn from span to building seen from above gives a positive Z and
        // sign 1; a mirrored instance gives −1, and zero counts as 1.
        var crossZ = Vector3d.CrossProduct(spanVector, buildingVector).Z;
        var orientationSign = crossZ >= 0.0 ? 1.0 : -1.0;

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
    /// Profile X and Z are scaled from inches and placed at y = −ply; appending the first point
    /// closes the polyline so the extrusion can be capped.
    /// </summary>
    private static Extrusion CreateMember(
        CommonTrussMemberProfile member,
        double ply,
        double scale)
    {
        if (member.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                "Fink member " + member.Name +
                " does not contain a valid closed profile.");
        }

        var points = new List<Point3d>(member.Points.Count + 1);

        foreach (var point in member.Points)
        {
            points.Add(new Point3d(
                point.X * scale,
                -ply,
                point.Z * scale));
        }

        points.Add(points[0]);

        var curve = new PolylineCurve(points);

        // X × (−Z) gives a +Y normal, so the ply-thick solid spans y = −ply to 0 and the
        // instance's +ply shift moves it to 0 to ply.
        var frame = new Plane(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);

        var extrusion = Extrusion.Create(curve, frame, ply, cap: true);

        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                "Rhino could not create the " + member.Name + " Fink member extrusion.");
        }

        return extrusion;
    }

    /// <summary>
    /// Only the horizontal directions between corners matter; unitizing drops their lengths, and
    /// FrontLeft sets the origin and base height.
    /// </summary>
    private static Transform CreatePlacementTransform(CommonTrussPlacementData placement)
    {
        var origin = ToRhino(placement.FrontLeft);

        var spanAxis = ToRhino(placement.FrontRight) - origin;
        spanAxis.Z = 0.0;

        // A zero horizontal vector, as when two corners lie on one vertical line, cannot be
        // unitized and throws.
        if (!spanAxis.Unitize())
        {
            throw new CommonTrussCalculationException(
                "The Common Truss placement span axis is invalid.");
        }

        var buildingAxis = ToRhino(placement.RearLeft) - origin;
        buildingAxis.Z = 0.0;

        if (!buildingAxis.Unitize())
        {
            throw new CommonTrussCalculationException(
                "The Common Truss placement building axis is invalid.");
        }

        // Columns send definition X along the span axis and Y along the building axis, keep Z
        // vertical, and move the origin to FrontLeft.
        var transform = Transform.Identity;
        transform.M00 = spanAxis.X;
        transform.M01 = buildingAxis.X;
        transform.M02 = 0.0;
        transform.M03 = origin.X;
        transform.M10 = spanAxis.Y;
        transform.M11 = buildingAxis.Y;
        transform.M12 = 0.0;
        transform.M13 = origin.Y;
        transform.M20 = 0.0;
        transform.M21 = 0.0;
        transform.M22 = 1.0;
        transform.M23 = origin.Z;
        return transform;
    }

    /// <summary>
    /// The struct parameter is a copy, so transforming it leaves the caller's point unchanged.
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
