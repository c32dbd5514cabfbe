/*
 * Lets the user pick a rectangular truss footprint with three points and draws a roof wireframe
 * preview while picking. The first point is the front-left corner; the second sets the front edge
 * and span. The third point's perpendicular offset from that edge gives the building length. Later
 * points are flattened to the first point's elevation. Any non-point result or
 * session.CancelRequested ends the command with Cancel. The span is pushed to the session and
 * dialog with a length of 0, and the full placement is pushed after the third pick. Validation
 * runs last.
 */
using BriroLor.Core.CommonTruss;
using BriroLor.Rhino.UI;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussPlacement
{
    /// <summary>
    /// MinimumDistance is in model units. It rejects degenerate spans and depths, and it suppresses
    /// zero-length heel lines in the preview.
    /// </summary>
    private static readonly System.Drawing.Color WireColor = System.Drawing.Color.DodgerBlue;
    private const double MinimumDistance = 1e-8;

    public static global::Rhino.Commands.Result Run(RhinoDoc doc, CommonTrussSession session, CommonTrussDialog dialog)
    {
        RhinoApp.WriteLine("Common Truss placement: the blue roof is a placement preview; framing is created after the third point.");
        using var gp1 = new GetPoint();
        gp1.SetCommandPrompt("Select front-left bearing corner");
        if (gp1.Get() != GetResult.Point)
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        if (session.CancelRequested)
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        Point3d p1 = gp1.Point();
        using var gp2 = new GetPoint();
        gp2.SetCommandPrompt("Select front-right bearing corner");
        gp2.SetBasePoint(p1, false);
        // The preview reads session.Applied on every redraw, so pitch and heel values from the
        // dialog show up live.
        gp2.DynamicDraw += (_, e) => DrawFrontPreview(e, p1, e.CurrentPoint, session, doc.ModelUnitSystem);
        if (gp2.Get() != GetResult.Point)
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        if (session.CancelRequested)
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        // Flattening to p1.Z makes the span horizontal, so p1.DistanceTo(p2) equals the plan
        // distance.
        Point3d p2 = Flatten(gp2.Point(), p1.Z);
        if (HorizontalDistance(p1, p2) <= MinimumDistance)
        {
            RhinoApp.WriteLine("Common Truss span must be greater than zero.");
            return global::Rhino.Commands.Result.Cancel;
        }

        double spanInches = ToInches(p1.DistanceTo(p2), doc.ModelUnitSystem);
        session.SetPlacementDimensions(spanInches, 0.0);
        dialog.PushPlacementDimensionsAsync();

        using var gp3 = new GetPoint();
        gp3.SetCommandPrompt("Select right-rear bearing corner");
        gp3.SetBasePoint(p2, false);
        gp3.DynamicDraw += (_, e) =>
        {
            if (TryProjectRear(p1, p2, e.CurrentPoint, out Point3d p3, out Point3d p4, out double _))
            {
                DrawFullPreview(e, p1, p2, p3, p4, session, doc.ModelUnitSystem);
            }
        };
        if (gp3.Get() != GetResult.Point)
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        if (session.CancelRequested)
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        // The final pick is projected the same way as the preview, so the stored corners match
        // what was drawn.
        if (!TryProjectRear(p1, p2, gp3.Point(), out Point3d rearRight, out Point3d rearLeft, out double signedDepth))
        {
            RhinoApp.WriteLine("Common Truss building length must be greater than zero.");
            return global::Rhino.Commands.Result.Cancel;
        }

        double lengthInches = ToInches(Math.Abs(signedDepth), doc.ModelUnitSystem);
        var data = new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(p1),
            FrontRight = ToCommon(p2),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = Math.Sign(signedDepth) == 0 ? 1 : Math.Sign(signedDepth)
        };
        session.SetPlacement(data, spanInches, lengthInches);
        dialog.PushPlacementDimensionsAsync();
        // Validation runs after the placement is stored, so on failure the session still holds the
        // rejected placement.
        var errors = CommonTrussValidation.Validate(session.Applied, true);
        if (errors.Count > 0)
        {
            RhinoApp.WriteLine("Common Truss placement is not valid: " + string.Join(" ", errors));
            return global::Rhino.Commands.Result.Cancel;
        }

        return global::Rhino.Commands.Result.Success;
    }

    private static void DrawFrontPreview(
        GetPointDrawEventArgs e,
        Point3d p1,
        Point3d rawP2,
        CommonTrussSession session,
        UnitSystem units)
    {
        Point3d p2 = Flatten(rawP2, p1.Z);
        if (HorizontalDistance(p1, p2) <= MinimumDistance)
        {
            return;
        }

        DrawLine(e, p1, p2);
        ( Point3d left, Point3d right, Point3d peak) = FrontRoofPoints(p1, p2, session.Applied, units);
        DrawLine(e, left, peak);
        DrawLine(e, peak, right);
        if (left.DistanceTo(p1) > MinimumDistance)
        {
            DrawLine(e, p1, left);
        }

        if (right.DistanceTo(p2) > MinimumDistance)
        {
            DrawLine(e, p2, right);
        }
    }

    private static void DrawFullPreview(
        GetPointDrawEventArgs e,
        Point3d p1,
        Point3d p2,
        Point3d p3,
        Point3d p4,
        CommonTrussSession session,
        UnitSystem units)
    {
        DrawLine(e, p1, p2);
        DrawLine(e, p2, p3);
        DrawLine(e, p3, p4);
        DrawLine(e, p4, p1);
        ( Point3d left, Point3d right, Point3d peak) = FrontRoofPoints(p1, p2, session.Applied, units);
        ( Point3d rearLeft, Point3d rearRight, Point3d rearPeak) =
            FrontRoofPoints(p4, p3, session.Applied, units);
        DrawLine(e, left, peak);
        DrawLine(e, peak, right);
        DrawLine(e, rearLeft, rearPeak);
        DrawLine(e, rearPeak, rearRight);
        DrawLine(e, left, rearLeft);
        DrawLine(e, right, rearRight);
        DrawLine(e, peak, rearPeak);
        if (left.DistanceTo(p1) > MinimumDistance)
        {
            DrawLine(e, p1, left);
        }

        if (right.DistanceTo(p2) > MinimumDistance)
        {
            DrawLine(e, p2, right);
        }

        if (rearLeft.DistanceTo(p4) > MinimumDistance)
        {
            DrawLine(e, p4, rearLeft);
        }

        if (rearRight.DistanceTo(p3) > MinimumDistance)
        {
            DrawLine(e, p3, rearRight);
        }
    }

    /// <summary>
    /// Heel is applied only when RaisedHeel is "YES", ignoring case, and is converted from inches
    /// to model units. Rise is half the span times PitchX12/12, so a 24-unit span at pitch 6 rises
    /// 6 units. The peak sits at the midpoint, at left.Z plus heel and rise.
    /// </summary>
    private static ( Point3d Left, Point3d Right, Point3d Peak) FrontRoofPoints(
        Point3d left,
        Point3d right,
        CommonTrussParameters parameters,
        UnitSystem units)
    {
        double heel = string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase)
            ? parameters.HeelHeightInches * RhinoMath.UnitScale(UnitSystem.Inches, units)
            : 0.0;
        double rise = left.DistanceTo(right) * 0.5 * (parameters.PitchX12 / 12.0);
        Vector3d up = Vector3d.ZAxis;
        Point3d l = left + up * heel;
        Point3d r = right + up * heel;
        Point3d peak = new Point3d((left.X + right.X) * 0.5, (left.Y + right.Y) * 0.5, left.Z) + up * (heel + rise);
        return (l, r, peak);
    }

    /// <summary>
    /// Keeps only the cursor's offset perpendicular to the front edge, in plan. With p1=(0,0,0),
    /// p2=(10,0,0) and cursor (3,5,2), normal=(0,5,0), p3=(10,5,0) and p4=(0,5,0). The Z of
    /// axis×normal is 5, so signedLength is +5. It returns false for a zero-length edge or an
    /// offset within MinimumDistance.
    /// </summary>
    private static bool TryProjectRear(
        Point3d p1,
        Point3d p2,
        Point3d cursor,
        out Point3d p3,
        out Point3d p4,
        out double signedLength)
    {
        p3 = Point3d.Unset;
        p4 = Point3d.Unset;
        signedLength = 0.0;
        Vector3d axis = p2 - p1;
        axis.Z = 0.0;
        if (!axis.Unitize())
        {
            return false;
        }

        Vector3d fromEdge = Flatten(cursor, p1.Z) - p1;
        fromEdge.Z = 0.0;
        double projection = Vector3d.Multiply(fromEdge, axis);
        Vector3d normal = fromEdge - axis * projection;
        if (normal.Length <= MinimumDistance)
        {
            return false;
        }

        p3 = p2 + normal;
        p4 = p1 + normal;
        signedLength = Vector3d.CrossProduct(axis, normal).Z >= 0.0
            ? normal.Length
            : -normal.Length;
        return true;
    }

    private static Point3d Flatten(Point3d p, double z) => new(p.X, p.Y, z);

    /// <summary>
    /// Both points are flattened to a.Z, so only the plan distance counts.
    /// </summary>
    private static double HorizontalDistance(Point3d a, Point3d b)
    {
        return Flatten(a, a.Z).DistanceTo(Flatten(b, a.Z));
    }

    /// <summary>
    /// Converts model units to inches, the inverse of the scale used in FrontRoofPoints.
    /// </summary>
    private static double ToInches(double length, UnitSystem units)
    {
        return length * RhinoMath.UnitScale(units, UnitSystem.Inches);
    }

    private static CommonPoint3 ToCommon(Point3d p) => new(p.X, p.Y, p.Z);

    private static void DrawLine(GetPointDrawEventArgs e, Point3d a, Point3d b)
    {
        e.Display.DrawLine(a, b, WireColor, 2);
    }
}
