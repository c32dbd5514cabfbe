/*
 * Turns a Queen Post truss calculation into Rhino geometry and a placement transform, and reads
 * the placement back from a placed block instance. Build checks the payload options, has
 * QueenPostCalculator produce member profiles in inches, extrudes each profile by the ply
 * thickness in document units, and builds the definition and assembly names. The instance
 * transform first shifts the definition by the ply thickness in Y and the butt cut in Z, then
 * turns X onto the horizontal span axis and Y onto the building axis at the front-left corner.
 * SyncPlacementFromInstance applies the opposite shift to an instance's transform and rebuilds the
 * four corners from span and building length.
 */
using System;
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class QueenPostRhinoGeometry
{
    public static QueenPostRhinoBuild Build(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Parameters);

        var parameters = payload.Parameters;

        // Both option checks ignore case, so "no" passes; any other value, null included, throws
        // before anything is calculated.
        if (!string.Equals(
            parameters.GableEndTrusses,
            "NO",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Queen Post normal framing currently requires the frozen " +
                "build payload with Gable End Trusses = NO.");
        }

        if (!string.Equals(
            parameters.AdvancedRoofOptions,
            "NO",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "Queen Post normal framing currently requires the frozen " +
                "build payload with Advanced Roof Options = NO.");
        }

        var geometry = QueenPostCalculator.Calculate(parameters);

        // Calculator output and parameters are in inches, so every length is multiplied by this
        // factor; in a millimetre document a 1.5 in ply becomes 38.1.
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var ply = parameters.PlyThicknessInches * scale;

        var memberGeometry = new List<GeometryBase>(
            geometry.NormalMembers.Count);

        foreach (var member in geometry.NormalMembers)
        {
            // Members are extruded in the calculator's order, and one failed extrusion throws and
            // ends the whole build.
            memberGeometry.Add(CreateMember(member, ply, scale));
        }

        // Rounding is away from zero, so a 240.5 in span gives "241" and 240.4 gives "240".
        var spanIntegerText = Math.Round(
                parameters.SpanInches,
                MidpointRounding.AwayFromZero)
            .ToString(
                "0",
                System.Globalization.CultureInfo.InvariantCulture);

        // Local time to the second; two builds within one second share a timestamp and so an
        // assembly name, but the trailing assembly id keeps definition names distinct.
        var buildTimestamp = DateTime.Now.ToString(
            "yyyyMMddHHmmss",
            System.Globalization.CultureInfo.InvariantCulture);

        // Unlike the option checks, this match is exact and case-sensitive; both slider sizes
        // share one suffix, so the name does not tell them apart.
        var heelSuffix = geometry.HeelType switch
        {
            "STANDARD" => string.Empty,
            "WEDGE" => "_WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "_SLIDER",
            "VERTICAL" => "_VERT",
            _ => throw new CommonTrussCalculationException(
                "Unsupported Queen Post heel type: " +
                geometry.HeelType + "."),
        };

        // For a WEDGE heel and a 240.5 in span this gives QUEEN_POST_TRUSS_WEDGE_241_, the
        // timestamp, and the id as 32 hex digits without hyphens.
        var definitionName = "QUEEN_POST_TRUSS" +
            heelSuffix +
            "_" +
            spanIntegerText +
            "_" +
            buildTimestamp +
            "_" +
            assemblyId.ToString("N");

        var assemblyName = "TRUSS_ASSEMBLY_" + buildTimestamp;

        // The butt cut is passed in inches; CreateInstanceTransform applies the unit scale itself.
        var transform = CreateInstanceTransform(
            payload.Placement,
            parameters,
            geometry.ButtCutInches,
            units);

        return new QueenPostRhinoBuild(
            geometry,
            memberGeometry,
            transform,
            definitionName,
            assemblyName);
    }

    /// <summary>
    /// Multiplying the instance transform by the opposite ply and butt-cut shift recovers the pure
    /// placement transform only if the instance was placed with CreateInstanceTransform and the
    /// same parameters, since the butt cut is recalculated here.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromInstance(
        InstanceObject instance,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(parameters);

        var geometry = QueenPostCalculator.Calculate(parameters);
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);

        var definitionToPlacement = Transform.Translation(
            0.0,
            -parameters.PlyThicknessInches * scale,
            -geometry.ButtCutInches * scale);

        var placementTransform = instance.InstanceXform * definitionToPlacement;

        var spanRhino = parameters.SpanInches * scale;
        var buildingRhino = parameters.BuildingLengthInches * scale;

        // Corners come from the parameters' span and building length, not from measured geometry,
        // so FrontRight always lies one span along the instance's X direction.
        var frontLeft = TransformPoint(
            Point3d.Origin,
            placementTransform);

        var frontRight = TransformPoint(
            new Point3d(spanRhino, 0.0, 0.0),
            placementTransform);

        var rearLeft = TransformPoint(
            new Point3d(0.0, buildingRhino, 0.0),
            placementTransform);

        var rearRight = TransformPoint(
            new Point3d(spanRhino, buildingRhino, 0.0),
            placementTransform);

        var spanVector = frontRight - frontLeft;
        spanVector.Z = 0.0;

        var buildingVector = rearLeft - frontLeft;
        buildingVector.Z = 0.0;

        // With span along +X and building along +Y the cross product's Z is positive and the sign
        // is 1; a mirrored instance with building along −Y gives −1, and a zero result counts as
        // 1.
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
    /// Profile points are taken as X and Z in inches and laid in the plane y = −ply, so the truss
    /// stands upright in the XZ plane.
    /// </summary>
    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double ply,
        double scale)
    {
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                "Queen Post member " + profile.Name +
                " does not contain a valid closed profile.");
        }

        var points = new List<Point3d>(profile.Points.Count + 1);

        foreach (var point in profile.Points)
        {
            points.Add(new Point3d(
                point.X * scale,
                -ply,
                point.Z * scale));
        }

        // Repeating the first point closes the polyline, which the capped extrusion needs.
        points.Add(points[0]);

        var curve = new PolylineCurve(points);

        // The frame's normal is X × (−Z) = +Y, so the extrusion grows by ply from y = −ply to y =
        // 0.
        var frame = new Plane(
            new Point3d(0.0, -ply, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);

        var extrusion = Extrusion.Create(
            curve,
            frame,
            ply,
            cap: true);

        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                "Rhino could not create the " + profile.Name +
                " Queen Post member extrusion.");
        }

        return extrusion;
    }

    /// <summary>
    /// Transforms compose right to left: definition points are first shifted by ply in Y and the
    /// butt cut in Z, then placed by the placement transform.
    /// </summary>
    private static Transform CreateInstanceTransform(
        CommonTrussPlacementData placement,
        CommonTrussParameters parameters,
        double buttCutInches,
        UnitSystem units)
    {
        var placementTransform = CreatePlacementTransform(placement);
        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);

        var definitionToPlacement = Transform.Translation(
            0.0,
            parameters.PlyThicknessInches * scale,
            buttCutInches * scale);

        return placementTransform * definitionToPlacement;
    }

    /// <summary>
    /// Only the horizontal directions of the corners are used; their distances are dropped by
    /// unitizing, and FrontLeft's height becomes the base Z.
    /// </summary>
    private static Transform CreatePlacementTransform(
        CommonTrussPlacementData placement)
    {
        var origin = ToRhino(placement.FrontLeft);

        var spanAxis = ToRhino(placement.FrontRight) - origin;
        spanAxis.Z = 0.0;

        // Unitize fails on a zero vector, which happens when FrontRight lies straight above or
        // below FrontLeft.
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

        // Columns map definition X to the span axis and Y to the building axis, keep Z vertical,
        // and translate to FrontLeft.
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
    /// Point3d is a struct, so only this copy is transformed and returned; the caller's point is
    /// left as it was.
    /// </summary>
    private static Point3d TransformPoint(
        Point3d point,
        Transform transform)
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
