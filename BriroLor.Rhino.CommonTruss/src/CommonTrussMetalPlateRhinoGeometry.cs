/*
 * Builds solid metal connector plates: each plate spec's rotated rectangle is extruded into two
 * leaves, one at y = -ply growing toward -Y and one at y = 0 growing toward +Y, with inch values
 * scaled to the model units. Build checks the thicknesses and unit scale, then calls CreateLeaf
 * front then back for every spec. CreateLeaf takes its outline from RotatedProfile, closes it,
 * extrudes it and tags the extrusion with the name, side, type and rotation that
 * CommonTrussMetalPlatePresentation reads back.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;
using System.Globalization;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussMetalPlateRhinoGeometry
{
    private const string PlateNameKey = "talbelix_plate_name";
    private const string PlateSideKey = "talbelix_plate_side";
    private const string PlateTypeKey = "talbelix_plate_type";
    private const string PlateRotationKey = "talbelix_plate_rotation_radians";

    public static IReadOnlyList<CommonTrussMetalPlateLeaf> Build(
        IReadOnlyList<CommonTrussMetalPlateSpec> specs,
        double plyThicknessInches,
        double plateThicknessInches,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(specs);
        if (!double.IsFinite(plyThicknessInches) || plyThicknessInches <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "Fink ply thickness must be greater than zero before connector plates can be created.");
        }
        if (!double.IsFinite(plateThicknessInches) || plateThicknessInches <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "Metal connector-plate thickness must be greater than zero.");
        }

        // Factor from inches to model units, for example 25.4 for a millimeter model; a non-finite
        // or non-positive factor is rejected.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        if (!double.IsFinite(scale) || scale <= 0.0)
        {
            throw new CommonTrussCalculationException(
                $"Unsupported Rhino model unit system for Fink metal plates: {units}.");
        }

        double ply = plyThicknessInches * scale;
        double thickness = plateThicknessInches * scale;
        var leaves = new List<CommonTrussMetalPlateLeaf>(specs.Count * 2);
        foreach (CommonTrussMetalPlateSpec spec in specs)
        {
            // Example in a millimeter model with a 1.5 inch ply: the front leaf starts at y =
            // -38.1 and the back leaf at y = 0, leaving the ply's thickness between them.
            leaves.Add(CreateLeaf(spec, "F", "FRONT", -ply, -1.0, thickness, scale));
            leaves.Add(CreateLeaf(spec, "B", "BACK", 0.0, 1.0, thickness, scale));
        }
        return leaves;
    }

    private static CommonTrussMetalPlateLeaf CreateLeaf(
        CommonTrussMetalPlateSpec spec,
        string suffix,
        string side,
        double profileY,
        double extrusionDirection,
        double thickness,
        double scale)
    {
        List<Point3d> profile = RotatedProfile(spec, profileY, scale);
        // Repeats the first corner so the polyline is closed before it is extruded.
        profile.Add(profile[0]);
        var curve = new PolylineCurve(profile);
        // The plane normal is X×Z = -Y for the front and X×(-Z) = +Y for the back; the extrusion
        // runs along that normal by the plate thickness, so each leaf grows away from the ply.
        Plane plane = extrusionDirection < 0.0
            ? new Plane(new Point3d(0.0, profileY, 0.0), Vector3d.XAxis, Vector3d.ZAxis)
            : new Plane(new Point3d(0.0, profileY, 0.0), Vector3d.XAxis, -Vector3d.ZAxis);
        Extrusion extrusion = Extrusion.Create(curve, plane, thickness, cap: true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create metal connector plate {spec.Name}{suffix}.");
        }

        // Tags go on the geometry itself; the presentation step checks here before falling back to
        // the object attributes.
        extrusion.SetUserString(PlateNameKey, spec.Name);
        extrusion.SetUserString(PlateSideKey, side);
        extrusion.SetUserString(PlateTypeKey, "METAL");
        extrusion.SetUserString(
            PlateRotationKey,
            spec.RotationRadians.ToString("R", CultureInfo.InvariantCulture));
        return new CommonTrussMetalPlateLeaf(
            spec,
            suffix,
            side,
            extrusion,
            spec.Name + suffix);
    }

    private static List<Point3d> RotatedProfile(
        CommonTrussMetalPlateSpec spec,
        double y,
        double scale)
    {
        // Half sizes stay in inches; the corners are rotated about the spec's center, then offset
        // and scaled, while y is already in model units and is not scaled.
        double halfWidth = spec.WidthInches / 2.0;
        double halfHeight = spec.HeightInches / 2.0;
        double cos = Math.Cos(spec.RotationRadians);
        double sin = Math.Sin(spec.RotationRadians);
        (double X, double Z)[] local =
        [
            (-halfWidth, halfHeight),
            (halfWidth, halfHeight),
            (halfWidth, -halfHeight),
            (-halfWidth, -halfHeight)
        ];
        var points = new List<Point3d>(local.Length);
        foreach ((double x, double z) in local)
        {
            // A corner (x, z) rotates by θ to (x·cosθ + z·sinθ, -x·sinθ + z·cosθ); at θ = 90° the
            // width corner (w/2, 0) lands at (0, -w/2).
            double rotatedX = x * cos + z * sin;
            double rotatedZ = -x * sin + z * cos;
            points.Add(new Point3d(
                (spec.CenterXInches + rotatedX) * scale,
                y,
                (spec.CenterZInches + rotatedZ) * scale));
        }
        return points;
    }
}
