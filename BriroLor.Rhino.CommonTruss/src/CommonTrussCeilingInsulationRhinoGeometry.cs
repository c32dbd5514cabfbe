using BriroLor.Core.CommonTruss;
using Rhino;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Builds the ceiling-insulation plan (one blown solid, or one batt per bay) into closed Rhino
/// Breps: each X/Z profile (inches) is scaled to model units, extruded along +Y and capped.
/// </summary>
internal static class CommonTrussCeilingInsulationRhinoGeometry
{
    /// <summary>
    /// Returns one leaf per plan solid, in plan order. Material metadata is left to
    /// CommonTrussCeilingInsulationPresentation, which writes its own keys.
    /// </summary>
    public static IReadOnlyList<CommonTrussCeilingInsulationRhinoLeaf> Build(
        CommonTrussCeilingInsulationPlan plan,
        UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.Enabled)
        {
            // A disabled plan must be empty; stray solids throw rather than being dropped.
            if (plan.Solids.Count != 0)
            {
                throw new InvalidOperationException("A disabled ceiling-insulation plan must contain zero solids.");
            }

            return Array.Empty<CommonTrussCeilingInsulationRhinoLeaf>();
        }

        double scale = CommonTrussProfileSolidRhinoGeometry.ModelScale(units, "ceiling insulation");
        double tolerance = CommonTrussProfileSolidRhinoGeometry.Tolerance(absoluteTolerance);
        var leaves = new List<CommonTrussCeilingInsulationRhinoLeaf>(plan.Solids.Count);
        foreach (CommonTrussCeilingInsulationSolidSpec spec in plan.Solids)
        {
            var profile = spec.Profile.Select(point => (point.X, point.Z)).ToList();
            Brep brep = CommonTrussProfileSolidRhinoGeometry.Build(
                spec.Name, "insulation", profile, spec.YMinInches, spec.YMaxInches, scale, tolerance);
            brep.SetUserString("talbelix_object_type", "CEILING_INSULATION");
            CommonTrussProfileSolidRhinoGeometry.AttachShape(brep, spec.YMinInches, spec.YMaxInches, profile);
            leaves.Add(new CommonTrussCeilingInsulationRhinoLeaf(brep, spec));
        }

        return leaves;
    }
}
