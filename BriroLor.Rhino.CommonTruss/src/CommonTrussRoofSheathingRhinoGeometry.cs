/*
 * Turns a roof-sheathing plan given in inches into two closed Rhino Breps, one per roof side, each
 * tagged with user-string metadata. Build checks the plan's shape, works out the
 * inch-to-model-unit factor and a positive tolerance, then runs BuildSolid and AttachMetadata for
 * each spec in plan order. BuildSolid lays the spec's four-point cross-section in the XZ plane at
 * the front Y. It extrudes that section along +Y to the back Y and caps both ends. The geometry is
 * built in model units, while the metadata keeps the plan's own inch values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BriroLor.Core.CommonTruss;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofSheathingRhinoGeometry
{
    public static IReadOnlyList<CommonTrussRoofSheathingRhinoLeaf> Build(
        CommonTrussRoofSheathingPlan plan,
        global::Rhino.UnitSystem units,
        double absoluteTolerance)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A disabled plan must carry no solids at all; a disabled plan with solids is rejected
        // rather than quietly dropped.
        if (!plan.Enabled)
        {
            if (plan.Solids.Count != 0)
            {
                throw new InvalidOperationException(
                    "A disabled Common/Fink roof-sheathing plan must contain zero solids.");
            }

            return Array.Empty<CommonTrussRoofSheathingRhinoLeaf>();
        }

        // A total of two is not enough on its own, because two LEFT specs would pass it, so each
        // side is also counted; side strings are compared case-sensitively.
        if (plan.Solids.Count != 2 ||
            plan.Solids.Count(spec => spec.Side == "LEFT") != 1 ||
            plan.Solids.Count(spec => spec.Side == "RIGHT") != 1)
        {
            throw new InvalidOperationException(
                "An enabled Common/Fink roof-sheathing plan must contain exactly one LEFT and one RIGHT solid.");
        }

        // UnitScale(Inches, units) is the factor that turns inches into model units, e.g. 25.4 for
        // millimetres, so a 12-inch coordinate becomes 304.8.
        double scale = global::Rhino.RhinoMath.UnitScale(
            global::Rhino.UnitSystem.Inches,
            units);
        // A zero, negative or non-finite factor would collapse or corrupt every point, so the
        // build stops here.
        if (scale <= 0.0 || !double.IsFinite(scale))
        {
            throw new InvalidOperationException(
                $"Unsupported Rhino model unit system for roof sheathing: {units}.");
        }

        // Taking the absolute value and a floor at ZeroTolerance keeps the tolerance positive even
        // when the caller passes zero or a negative value; it is used for both the depth check and
        // capping.
        double modelTolerance = Math.Max(Math.Abs(absoluteTolerance), global::Rhino.RhinoMath.ZeroTolerance);
        List<CommonTrussRoofSheathingRhinoLeaf> leaves = new(2);
        foreach (CommonTrussRoofSheathingSolidSpec solidSpec in plan.Solids)
        {
            Brep brep = BuildSolid(solidSpec, scale, modelTolerance);
            // The metadata is set on the Brep geometry itself, not on object attributes, so it
            // goes wherever the Brep goes.
            AttachMetadata(brep, solidSpec);
            leaves.Add(new CommonTrussRoofSheathingRhinoLeaf(brep, solidSpec));
        }

        return leaves;
    }

    private static Brep BuildSolid(
        CommonTrussRoofSheathingSolidSpec spec,
        double scale,
        double tolerance)
    {
        double frontY = spec.FrontYInches * scale;
        // The depth is back minus front in model units, e.g. front 0 in and back 1.5 in, in
        // millimetres, gives 38.1.
        double depth = spec.BackYInches * scale - frontY;
        // The negated comparison also rejects NaN, since NaN > tolerance is false; a back Y at or
        // in front of the front Y fails here too.
        if (!(depth > tolerance) || !double.IsFinite(depth))
        {
            throw new InvalidOperationException(
                spec.Name + " has no valid extrusion depth.");
        }

        // The four corners are joined in this order, and the same order is written to the profile
        // metadata.
        Point3d[] profile =
        {
            Point(spec.LowerEave, frontY, scale),
            Point(spec.UpperEave, frontY, scale),
            Point(spec.UpperRidge, frontY, scale),
            Point(spec.LowerRidge, frontY, scale)
        };
        // Point3d.IsValid is false when a coordinate is NaN or infinite.
        if (profile.Any(point => !point.IsValid))
        {
            throw new InvalidOperationException(
                spec.Name + " contains a non-finite profile point.");
        }

        // Repeating the first corner closes the loop, which the IsClosed check below requires.
        Polyline polyline = new()
        {
            profile[0],
            profile[1],
            profile[2],
            profile[3],
            profile[0]
        };
        if (!polyline.IsValid || !polyline.IsClosed)
        {
            throw new InvalidOperationException(
                "Rhino could not form the closed " + spec.Name + " profile.");
        }

        using PolylineCurve profileCurve = new(polyline);
        // The extrusion runs along +Y by the depth, giving an open four-sided tube whose ends are
        // the front and back profiles.
        Surface? surface = Surface.CreateExtrusion(
            profileCurve,
            new Vector3d(0.0, depth, 0.0));
        if (surface is null)
        {
            throw new InvalidOperationException(
                "Rhino could not extrude the " + spec.Name + " roof-sheathing profile.");
        }

        Brep polySurface = surface.ToBrep();
        if (polySurface is null || !polySurface.IsValid)
        {
            throw new InvalidOperationException(
                "Rhino could not create the " + spec.Name + " roof-sheathing Brep.");
        }

        // CapPlanarHoles fills the two planar open ends, and IsSolid confirms that the result is
        // closed.
        Brep? solid = polySurface.CapPlanarHoles(tolerance);
        if (solid is null || !solid.IsValid || !solid.IsSolid)
        {
            throw new InvalidOperationException(
                "Rhino could not cap " + spec.Name + " as a valid closed roof-sheathing solid.");
        }

        return solid;
    }

    /// <summary>
    /// The plan's 2D point holds X across and Z up; the caller supplies the Y plane.
    /// </summary>
    private static Point3d Point(CommonTrussPoint2 point, double y, double scale)
    {
        return new Point3d(point.X * scale, y, point.Z * scale);
    }

    private static void AttachMetadata(Brep brep, CommonTrussRoofSheathingSolidSpec spec)
    {
        brep.SetUserString("talbelix_object_type", "ROOF_SHEATHING");
        brep.SetUserString("talbelix_roof_side", spec.Side);
        brep.SetUserString("talbelix_material_id", spec.MaterialId);
        // The "R" format with the invariant culture writes each double so that it parses back
        // exactly, with a '.' decimal separator whatever the machine locale.
        brep.SetUserString(
            "talbelix_sheathing_thickness_inches",
            spec.ThicknessInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_front_y_inches",
            spec.FrontYInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_back_y_inches",
            spec.BackYInches.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_roof_normal_x",
            spec.OutwardNormal.X.ToString("R", CultureInfo.InvariantCulture));
        brep.SetUserString(
            "talbelix_roof_normal_z",
            spec.OutwardNormal.Z.ToString("R", CultureInfo.InvariantCulture));
        // The profile is stored in inches as "x,z" tokens joined by ';', in the same corner order
        // as the solid's profile.
        brep.SetUserString(
            "talbelix_profile_inches",
            string.Join(";", new[]
            {
                PointToken(spec.LowerEave),
                PointToken(spec.UpperEave),
                PointToken(spec.UpperRidge),
                PointToken(spec.LowerRidge)
            }));
    }

    private static string PointToken(CommonTrussPoint2 point)
    {
        return point.X.ToString("R", CultureInfo.InvariantCulture) + "," +
               point.Z.ToString("R", CultureInfo.InvariantCulture);
    }
}
