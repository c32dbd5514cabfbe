using System.Globalization;
using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Builds the roof-batten plan (main and counter battens) into closed Rhino Breps: each X/Z
/// profile (inches) is scaled to model units, extruded along +Y over its span and capped.
/// </summary>
internal static class CommonTrussRoofBattenRhinoGeometry
{
    /// <summary>
    /// Returns one leaf per plan solid, in plan order, each Brep tagged with its batten metadata.
    /// Any invalid solid throws, so no partial list is returned.
    /// </summary>
    public static IReadOnlyList<CommonTrussRoofBattenRhinoLeaf> Build(
        CommonTrussRoofBattenPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.Enabled)
        {
            // A disabled plan must be empty; stray solids throw rather than being dropped.
            if (plan.Solids.Count != 0)
            {
                throw new InvalidOperationException("A disabled roof-batten plan must contain zero solids.");
            }

            return Array.Empty<CommonTrussRoofBattenRhinoLeaf>();
        }

        double scale = CommonTrussProfileSolidRhinoGeometry.ModelScale(units, "roof battens");
        double tolerance = CommonTrussProfileSolidRhinoGeometry.Tolerance(absoluteTolerance);
        var leaves = new List<CommonTrussRoofBattenRhinoLeaf>(plan.Solids.Count);
        foreach (CommonTrussRoofBattenSolidSpec spec in plan.Solids)
        {
            var profile = spec.Profile.Select(point => (point.X, point.Z)).ToList();
            Brep brep = CommonTrussProfileSolidRhinoGeometry.Build(
                spec.Name, "batten", profile, spec.YMinInches, spec.YMaxInches, scale, tolerance);
            AttachMetadata(brep, spec);
            CommonTrussProfileSolidRhinoGeometry.AttachShape(brep, spec.YMinInches, spec.YMaxInches, profile);
            leaves.Add(new CommonTrussRoofBattenRhinoLeaf(brep, spec));
        }

        return leaves;
    }

    /// <summary>
    /// The object type and grain keys are the ones CommonTrussRoofBattenPresentation reads back;
    /// numbers use "R" with the invariant culture.
    /// </summary>
    private static void AttachMetadata(Brep brep, CommonTrussRoofBattenSolidSpec spec)
    {
        brep.SetUserString("talbelix_object_type", "ROOF_BATTEN");
        brep.SetUserString("talbelix_batten_kind", spec.Kind);
        brep.SetUserString("talbelix_batten_side", spec.Side);
        brep.SetUserString("talbelix_batten_location", spec.Location);
        brep.SetUserString(
            "talbelix_batten_station_index",
            spec.StationIndex.ToString(CultureInfo.InvariantCulture));
        brep.SetUserString("talbelix_grain_mode", spec.GrainMode);
        brep.SetUserString(
            "talbelix_grain_angle_radians",
            spec.GrainAngleRadians.ToString("R", CultureInfo.InvariantCulture));
    }
}
