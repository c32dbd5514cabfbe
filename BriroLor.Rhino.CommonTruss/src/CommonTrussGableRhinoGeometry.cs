/*
 * Converts each Fink gable member profile, given in inches, into a capped Rhino extrusion one ply
 * thick, returned in the same order as the input. Build computes the inch-to-model scale once and
 * passes it, together with the scaled ply thickness, to CreateMember for every profile.
 */
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Creates Rhino geometry for the Common-plus-Fink gable branch.
/// </summary>
internal static class CommonTrussGableRhinoGeometry
{
    public static IReadOnlyList<GeometryBase> Build(
        IReadOnlyList<CommonTrussMemberProfile> profiles,
        double plyThicknessInches,
        UnitSystem units)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        var scale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var plyModelUnits = plyThicknessInches * scale;

        var geometry = new List<GeometryBase>(profiles.Count);
        foreach (var profile in profiles)
        {
            geometry.Add(CreateMember(profile, plyModelUnits, scale));
        }

        return geometry;
    }

    private static Extrusion CreateMember(
        CommonTrussMemberProfile profile,
        double plyModelUnits,
        double inchesToModelScale)
    {
        // A profile with fewer than three points cannot bound an area, so it is rejected before
        // any geometry is made.
        if (profile.Points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Fink gable member {profile.Name} does not contain a valid closed profile.");
        }

        var points = new List<Point3d>(profile.Points.Count + 1);
        foreach (var point in profile.Points)
        {
            points.Add(new Point3d(
                point.X * inchesToModelScale,
                -plyModelUnits,
                point.Z * inchesToModelScale));
        }

        // Closing the list repeats the first point so the outline is closed, which capping
        // requires.
        points.Add(points[0]);

        var outline = new PolylineCurve(points);
        // The plane's normal, X cross minus Z, is +Y; with the outline lying at y equal to minus
        // the ply thickness, the member therefore occupies y from minus one ply to 0.
        var profilePlane = new Plane(
            new Point3d(0.0, -plyModelUnits, 0.0),
            Vector3d.XAxis,
            -Vector3d.ZAxis);

        // A null or invalid result from Rhino becomes a CommonTrussCalculationException naming the
        // member.
        var extrusion = Extrusion.Create(outline, profilePlane, plyModelUnits, cap: true);
        if (extrusion is null || !extrusion.IsValid)
        {
            throw new CommonTrussCalculationException(
                $"Rhino could not create the {profile.Name} Fink gable member extrusion.");
        }

        return extrusion;
    }
}
