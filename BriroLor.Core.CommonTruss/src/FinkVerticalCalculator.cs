/*
 * Builds the member polygons of a raised-heel Fink truss whose heel plan resolves to VERTICAL: a
 * vertical heel web and a heel strut on each side. It follows the same sequence as the standard
 * solver for pitch, panels, chords, central webs and side webs. The differences are that the scarf
 * length is the web depth, and the butt cut and heel height come from CommonTrussHeelResolver. It
 * then solves the strut angle, choosing a scarfed or plain strut by the angle between strut and
 * chord. Profile removes repeated points and rejects polygons with fewer than three points or zero
 * area before the result is packed into FinkVerticalGeometry.
 */
using System.Linq;

namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Raised-heel Fink geometry for the VERTICAL heel configuration, with a
/// vertical heel web and a heel strut on each side.
/// </summary>
public static class FinkVerticalCalculator
{
    /// <summary>
    /// There is no fixed butt cut here, because the resolved heel plan supplies it.
    /// </summary>
    private const double Epsilon = 0.000000001;
    private const double StandardBearingInches = 3.5;
    private const int TopChordPanelCount = 4;
    private const int BottomChordPanelCount = 3;

    /// <summary>
    /// Accepts "Fink" in any letter case. A null argument throws ArgumentNullException, and any
    /// other truss type throws before any geometry is computed.
    /// </summary>
    public static FinkVerticalGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (!string.Equals(
            parameters.TrussType,
            "Fink",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The vertical Fink solver requires Truss Type = Fink.");
        }

        return CalculateSharedGeometry(parameters);
    }

    /// <summary>
    /// Requires RaisedHeel to equal "YES" in any letter case. Null and every other value throw.
    /// </summary>
    internal static FinkVerticalGeometry CalculateSharedGeometry(
        CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (!string.Equals(
            parameters.RaisedHeel,
            "YES",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The vertical Fink solver requires Raised Heel = YES.");
        }

        ValidatePositive(parameters.SpanInches, nameof(CommonTrussParameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(CommonTrussParameters.PitchX12));
        ValidateNonNegative(
            parameters.OverhangLeftInches,
            nameof(CommonTrussParameters.OverhangLeftInches));
        ValidateNonNegative(
            parameters.OverhangRightInches,
            nameof(CommonTrussParameters.OverhangRightInches));
        ValidatePositive(
            parameters.TopChordDepthInches,
            nameof(CommonTrussParameters.TopChordDepthInches));
        ValidatePositive(
            parameters.BottomChordDepthInches,
            nameof(CommonTrussParameters.BottomChordDepthInches));
        ValidatePositive(
            parameters.WebDepthInches,
            nameof(CommonTrussParameters.WebDepthInches));
        ValidatePositive(
            parameters.PlyThicknessInches,
            nameof(CommonTrussParameters.PlyThicknessInches));

        // The heel plan is resolved only after the inputs pass validation. HeelType is compared
        // ordinally, so only the exact upper-case "VERTICAL" is accepted.
        CommonTrussHeelPlan heel = CommonTrussHeelResolver.Resolve(parameters);
        if (!string.Equals(
            heel.HeelType,
            "VERTICAL",
            StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "The vertical Fink solver requires the VERTICAL raised-heel configuration; " +
                $"the entered heel height selects {heel.HeelType}.");
        }

        double span = parameters.SpanInches;
        double pitchX12 = parameters.PitchX12;
        double overhangLeft = parameters.OverhangLeftInches;
        double overhangRight = parameters.OverhangRightInches;
        double topDepth = parameters.TopChordDepthInches;
        double bottomDepth = parameters.BottomChordDepthInches;
        double webDepth = parameters.WebDepthInches;
        // buttCut, and therefore y7 = bottomDepth - buttCut, depends on the resolved heel plan.
        double buttCut = heel.ButtCutInches;
        double bearing = StandardBearingInches;

        double phi = Math.Atan(pitchX12 / 12.0);
        double tanPhi = pitchX12 / 12.0;
        double cosPhi = Math.Cos(phi);
        double sinPhi = Math.Sin(phi);
        // A positive but tiny pitch can still give a tangent or sine at or below Epsilon, which is
        // rejected here.
        EnsureDenominator(tanPhi, "vertical-heel pitch tangent");
        EnsureDenominator(cosPhi, "vertical-heel pitch cosine");
        EnsureDenominator(sinPhi, "vertical-heel pitch sine");

        // The scarf length equals the web depth of the vertical heel web.
        double scarfTotal = webDepth;
        double scarfAdjusted = scarfTotal - bearing;
        // Example: webDepth 3.5 needs a span greater than 7.
        if (2.0 * scarfTotal >= span)
        {
            throw new CommonTrussCalculationException(
                "The span is too short for the selected VERTICAL heel geometry.");
        }

        // Example: span 360 with webDepth 3.5 leaves 353, giving topPanel 88.25, bottomPanel ≈
        // 117.667, l12 = 91.75 and l17 ≈ 121.167.
        double topPanel = (span - 2.0 * scarfTotal) / TopChordPanelCount;
        double bottomPanel = (span - 2.0 * scarfTotal) / BottomChordPanelCount;
        double l12 = topPanel + scarfTotal;
        double l17 = bottomPanel + scarfTotal;
        double x2 = l12;
        double y2 = tanPhi * x2;
        double halfSpan = span / 2.0;
        double y3 = tanPhi * halfSpan;
        double x7 = l17;
        double y7 = bottomDepth - buttCut;
        double x5 = span;
        double x4 = x5 - x2;
        double y4 = y2;
        double x6 = x5 - x7;
        double halfWeb = webDepth / 2.0;

        // The chord and web lines from here to the side webs are derived exactly as in the
        // standard solver, using this file's scarf and butt cut.
        double hypotenuse12 = Math.Sqrt(pitchX12 * pitchX12 + 144.0);
        double tclY4 = -overhangLeft * tanPhi;
        double tclY5 = y3 + topDepth * hypotenuse12 / 12.0;
        double tclY6 = tclY4 + topDepth * hypotenuse12 / 12.0;
        double rightTopX4 = overhangRight + span;
        double rightTopY4 = -overhangRight * tanPhi;
        double rightTopY6 = rightTopY4 + topDepth * hypotenuse12 / 12.0;

        // This is the slope from the inner bottom joint (x7, y7) up to the ridge (halfSpan, y3).
        double theta1 = Math.Atan((y3 - y7) / (halfSpan - x7));
        double sinT1 = Math.Sin(theta1);
        double cosT1 = Math.Cos(theta1);
        double sinT1MinusPhi = Math.Sin(theta1 - phi);
        EnsureDenominator(sinT1, "central-web theta sine");
        EnsureDenominator(cosT1, "central-web theta cosine");
        EnsureDenominator(sinT1MinusPhi, "central-web top intersection");

        double cwLeftY2 = y3 - halfWeb / cosT1;
        double cwLeftX3 = x7 + halfWeb / sinT1;
        double cwLeftY5 = y7 + halfWeb / cosT1;
        double cwLeftX6 = halfSpan - cosPhi * halfWeb / sinT1MinusPhi;
        double cwLeftY6 = y3 - sinPhi * halfWeb / sinT1MinusPhi;
        double cwRightX3 = span - cwLeftX3;
        double cwRightX6 = span - cwLeftX6;

        // This is the slope between (x2, y2) on the top chord and (x7, y7) on the bottom chord.
        // The side web falls to the right.
        double theta2 = Math.Atan((y2 - y7) / (x7 - x2));
        double sinT2 = Math.Sin(theta2);
        double cosT2 = Math.Cos(theta2);
        double cosRight = Math.Cos(Math.PI / 2.0 - theta2 - phi);
        EnsureDenominator(sinT2, "side-web theta sine");
        EnsureDenominator(cosT2, "side-web theta cosine");
        EnsureDenominator(cosRight, "side-web top intersection");

        double swLeftX2 = x7 - halfWeb / sinT2;
        double swLeftX3 = x2 - cosPhi * halfWeb / cosRight;
        double swLeftY3 = y2 - sinPhi * halfWeb / cosRight;
        double swLeftX4 = x2 + cosPhi * halfWeb / cosRight;
        double swLeftY4 = y2 + sinPhi * halfWeb / cosRight;
        double swLeftY5 = y7 + halfWeb / cosT2;
        double swRightX2 = span - swLeftX2;
        double swRightX3 = span - swLeftX3;
        double swRightX4 = span - swLeftX4;

        // The heel web occupies x from 0 to webDepth at each end. heelWebTop is the top chord's
        // lower line z = tanPhi * x taken at x = webDepth.
        double heelWebX = webDepth;
        double heelWebXRight = span - heelWebX;
        double heelWebTop = tanPhi * webDepth;
        double strutX1 = heelWebX;
        double strutY1 = y7;

        // The heel strut meets the side web where the side web hits the top chord.
        double strutX3 = swLeftX3;
        double strutY3 = swLeftY3;
        // A zero run would make alpha1 undefined.
        double strutRun = strutX3 - heelWebX;
        EnsureDenominator(strutRun, "heel-strut run");

        // alpha1 is the slope from the heel web's foot (heelWebX, y7) to the strut's top point.
        // omega is how much steeper that is than the chord.
        double alpha1 = Math.Atan((strutY3 - y7) / strutRun);
        double omega = alpha1 - phi;
        double omegaDegrees = omega * 180.0 / Math.PI;
        // Example: at 6/12, phi ≈ 26.57°, so the strut is scarfed only when alpha1 exceeds about
        // 36.57°.
        bool scarfedStrut = omegaDegrees > 10.0;

        double? strutX3Scarf;
        double? strutY3Scarf;
        double strutX2;
        double strutY2;
        double strutX4;
        double strutY4;
        double strutX5;
        double strutY5;
        double theta3;

        if (scarfedStrut)
        {
            // Scarfed strut when alpha1 - phi exceeds 10 degrees.
            theta3 = alpha1;
            // The strut keeps the straight-line angle alpha1. Each value below is a divisor in the
            // point offsets that follow.
            double sinT3 = Math.Sin(theta3);
            double cosT3 = Math.Cos(theta3);
            double sinOmega = Math.Sin(omega);
            double sideWebCrossCos = Math.Cos(-Math.PI / 2.0 + theta2 + theta3);
            EnsureDenominator(sinT3, "scarfed heel-strut theta sine");
            EnsureDenominator(cosT3, "scarfed heel-strut theta cosine");
            EnsureDenominator(sinOmega, "scarfed heel-strut omega sine");
            EnsureDenominator(sideWebCrossCos, "scarfed heel-strut side-web intersection");

            // The strut's upper face meets the heel web halfWeb / cos(theta3) above y7. Its lower
            // face meets z = y7 halfWeb / sin(theta3) to the right of the heel web.
            strutX2 = strutX1;
            strutY2 = y7 + halfWeb / cosT3;
            strutX5 = heelWebX + halfWeb / sinT3;
            strutY5 = y7;
            // The scarf corner lies halfWeb / sin(omega) back down the chord from the top point,
            // split by cosPhi and sinPhi.
            strutX3Scarf = strutX3 - cosPhi * halfWeb / sinOmega;
            strutY3Scarf = strutY3 - sinPhi * halfWeb / sinOmega;
            // The lower corner is found by moving from the top point along the side web's
            // direction (cos theta2, -sin theta2). sideWebCrossCos equals sin(theta2 + theta3).
            strutX4 = strutX3 + Math.Cos(theta2) * halfWeb / sideWebCrossCos;
            strutY4 = strutY3 - Math.Sin(theta2) * halfWeb / sideWebCrossCos;
        }
        else
        {
            // theta3 is the slope from the point halfWeb / cos(theta3) above y7 on the heel web to
            // (strutX3, strutY3). Because that start height depends on theta3 itself, the first
            // estimate uses alpha1 and the loop below re-solves it.
            double cosAlpha = Math.Cos(alpha1);
            EnsureDenominator(cosAlpha, "heel-strut alpha cosine");
            theta3 = Math.Atan((strutY3 - y7 - halfWeb / cosAlpha) / strutRun);

            // Two fixed-point passes, with no convergence test.
            for (int i = 0; i < 2; i++)
            {
                double refinedCos = Math.Cos(theta3);
                EnsureDenominator(refinedCos, "heel-strut refinement cosine");
                theta3 = Math.Atan((strutY3 - y7 - halfWeb / refinedCos) / strutRun);
            }

            double sinT3 = Math.Sin(theta3);
            double cosT3 = Math.Cos(theta3);
            // Equals sin(theta2 + theta3) and is the divisor for the lower-corner offset along the
            // side web.
            double sideWebCrossCos = Math.Cos(-Math.PI / 2.0 + theta2 + theta3);
            EnsureDenominator(sinT3, "heel-strut theta sine");
            EnsureDenominator(cosT3, "heel-strut theta cosine");
            EnsureDenominator(sideWebCrossCos, "heel-strut side-web intersection");

            strutX2 = strutX1;
            strutY2 = y7 + halfWeb / cosT3;
            strutX5 = heelWebX + halfWeb / sinT3;
            strutY5 = y7;
            // Here the offset along the side web is webDepth / sideWebCrossCos.
            strutX4 = strutX3 + Math.Cos(theta2) * webDepth / sideWebCrossCos;
            strutY4 = strutY3 - Math.Sin(theta2) * webDepth / sideWebCrossCos;
            // Null scarf points mark a plain strut and are passed through to the result as null.
            strutX3Scarf = null;
            strutY3Scarf = null;
        }

        // Here the bottom chord is a four-point band from -buttCut up to y7 across the whole span,
        // with no scarf corners.
        var bottom = Profile(
            "BC",
            0.0,
            (0.0, y7),
            (0.0, -buttCut),
            (span, -buttCut),
            (span, y7));

        var topChordLeft = Profile(
            "TCL",
            phi,
            (-overhangLeft, tclY4),
            (halfSpan, y3),
            (halfSpan, tclY5),
            (-overhangLeft, tclY6));

        var topChordRight = Profile(
            "TCR",
            -phi,
            (rightTopX4, rightTopY4),
            (halfSpan, y3),
            (halfSpan, tclY5),
            (rightTopX4, rightTopY6));

        var centralWebsLeft = Profile(
            "CWL",
            theta1,
            (halfSpan, y3),
            (halfSpan, cwLeftY2),
            (cwLeftX3, y7),
            (x7, y7),
            (x7, cwLeftY5),
            (cwLeftX6, cwLeftY6));

        var centralWebsRight = Profile(
            "CWR",
            -theta1,
            (halfSpan, y3),
            (halfSpan, cwLeftY2),
            (cwRightX3, y7),
            (x6, y7),
            (x6, cwLeftY5),
            (cwRightX6, cwLeftY6));

        var sideWebsLeft = Profile(
            "SWL",
            -theta2,
            (x7, y7),
            (swLeftX2, y7),
            (swLeftX3, swLeftY3),
            (swLeftX4, swLeftY4),
            (x7, swLeftY5));

        var sideWebsRight = Profile(
            "SWR",
            theta2,
            (x6, y7),
            (swRightX2, y7),
            (swRightX3, swLeftY3),
            (swRightX4, swLeftY4),
            (x6, swLeftY5));

        // Both heel webs use a grain angle of π/2 without negation, because their grain runs
        // vertically on either side.
        var heelWebLeft = Profile(
            "HWL",
            Math.PI / 2.0,
            (0.0, 0.0),
            (0.0, y7),
            (heelWebX, y7),
            (heelWebX, heelWebTop));

        var heelWebRight = Profile(
            "HWR",
            Math.PI / 2.0,
            (span, 0.0),
            (span, y7),
            (heelWebXRight, y7),
            (heelWebXRight, heelWebTop));

        // The capacity of 11 holds these nine members plus the two struts added below.
        var normal = new List<CommonTrussMemberProfile>(11)
        {
            bottom,
            topChordLeft,
            topChordRight,
            centralWebsLeft,
            centralWebsRight,
            sideWebsLeft,
            sideWebsRight,
            heelWebLeft,
            heelWebRight
        };

        if (scarfedStrut)
        {
            // Both values are assigned in the scarfed branch. This pattern unwraps them into
            // non-nullable locals.
            if (strutX3Scarf is not { } x3Scarf || strutY3Scarf is not { } y3Scarf)
            {
                throw new CommonTrussCalculationException(
                    "The scarfed heel-strut datum was not resolved.");
            }

            // Six points, with the scarf corner placed between the upper heel-web point and the
            // top point.
            var left = Profile(
                "STL",
                theta3,
                (strutX1, strutY1),
                (strutX2, strutY2),
                (x3Scarf, y3Scarf),
                (strutX3, strutY3),
                (strutX4, strutY4),
                (strutX5, strutY5));

            // The right strut mirrors x about the span, keeps z and negates the grain angle.
            var right = Profile(
                "STR",
                -theta3,
                (span - strutX1, strutY1),
                (span - strutX2, strutY2),
                (span - x3Scarf, y3Scarf),
                (span - strutX3, strutY3),
                (span - strutX4, strutY4),
                (span - strutX5, strutY5));

            normal.Add(left);
            normal.Add(right);
        }
        else
        {
            // Five points, since a plain strut has no scarf corner.
            var left = Profile(
                "STL",
                theta3,
                (strutX1, strutY1),
                (strutX2, strutY2),
                (strutX3, strutY3),
                (strutX4, strutY4),
                (strutX5, strutY5));

            var right = Profile(
                "STR",
                -theta3,
                (span - strutX1, strutY1),
                (span - strutX2, strutY2),
                (span - strutX3, strutY3),
                (span - strutX4, strutY4),
                (span - strutX5, strutY5));

            normal.Add(left);
            normal.Add(right);
        }

        // HeelHeightInches comes from the resolved heel plan rather than being computed here.
        return new FinkVerticalGeometry
        {
            SpanInches = span,
            PitchX12 = pitchX12,
            PhiRadians = phi,
            BearingInches = bearing,
            TopChordPanelCount = TopChordPanelCount,
            BottomChordPanelCount = BottomChordPanelCount,
            ButtCutInches = buttCut,
            HeelHeightInches = heel.HeelHeightInches,
            ScarfTotalInches = scarfTotal,
            ScarfAdjustedInches = scarfAdjusted,
            TopChordPanelLengthInches = topPanel,
            BottomChordPanelLengthInches = bottomPanel,
            L12Inches = l12,
            L17Inches = l17,
            X2Inches = x2,
            Y2Inches = y2,
            X3Inches = halfSpan,
            Y3Inches = y3,
            X4Inches = x4,
            Y4Inches = y4,
            X5Inches = x5,
            X6Inches = x6,
            X7Inches = x7,
            Y7Inches = y7,
            Theta1Radians = theta1,
            Theta2Radians = theta2,
            Theta3Radians = theta3,
            Alpha1Radians = alpha1,
            OmegaRadians = omega,
            OmegaDegrees = omegaDegrees,
            ScarfedStrut = scarfedStrut,
            Hypotenuse12 = hypotenuse12,
            HeelWebXInches = heelWebX,
            HeelWebXRightInches = heelWebXRight,
            HeelWebTopInches = heelWebTop,
            StrutX1Inches = strutX1,
            StrutY1Inches = strutY1,
            StrutX2Inches = strutX2,
            StrutY2Inches = strutY2,
            StrutX3Inches = strutX3,
            StrutY3Inches = strutY3,
            StrutX3ScarfInches = strutX3Scarf,
            StrutY3ScarfInches = strutY3Scarf,
            StrutX4Inches = strutX4,
            StrutY4Inches = strutY4,
            StrutX5Inches = strutX5,
            StrutY5Inches = strutY5,
            NormalMembers = normal
        };
    }

    /// <summary>
    /// Points closer than Epsilon in both coordinates to the previously kept point are skipped. For
    /// example, (0, 0), (0, 0), (3, 0) keeps two points.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] rawPoints)
    {
        var points = new List<CommonTrussPoint2>(rawPoints.Length);
        foreach ((double X, double Z) raw in rawPoints)
        {
            var point = new CommonTrussPoint2(raw.X, raw.Z);
            if (points.Count == 0 || !Close(points[^1], point))
            {
                points.Add(point);
            }
        }

        // Drop a closing point that repeats the first corner.
        if (points.Count > 1 && Close(points[0], points[^1]))
        {
            points.RemoveAt(points.Count - 1);
        }

        // Counted after duplicates and the closing repeat are removed.
        if (points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Fink member {name} has fewer than three profile points.");
        }

        // The absolute value lets either winding order pass. Only a polygon whose area is
        // effectively zero is rejected.
        if (Math.Abs(PolygonArea(points)) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                $"Fink member {name} produced a degenerate profile.");
        }

        return new CommonTrussMemberProfile(name, grainAngleRadians, points.ToArray());
    }

    /// <summary>
    /// Compares each coordinate separately against Epsilon rather than measuring distance.
    /// </summary>
    private static bool Close(CommonTrussPoint2 a, CommonTrussPoint2 b)
    {
        return Math.Abs(a.X - b.X) <= Epsilon && Math.Abs(a.Z - b.Z) <= Epsilon;
    }

    /// <summary>
    /// Shoelace formula, wrapping from the last point back to the first. The unit square (0,0),
    /// (1,0), (1,1), (0,1) gives +1, and the reverse order gives -1.
    /// </summary>
    private static double PolygonArea(IReadOnlyList<CommonTrussPoint2> points)
    {
        double sum = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            CommonTrussPoint2 p = points[i];
            CommonTrussPoint2 q = points[(i + 1) % points.Count];
            sum += p.X * q.Z - q.X * p.Z;
        }

        return sum * 0.5;
    }

    /// <summary>
    /// NaN, infinities, zero and negatives all throw.
    /// </summary>
    private static void ValidatePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than zero.");
        }
    }

    private static void ValidateNonNegative(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than or equal to zero.");
        }
    }

    /// <summary>
    /// Throws for a non-finite value or one whose magnitude is at most Epsilon.
    /// </summary>
    private static void EnsureDenominator(double value, string description)
    {
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                $"The selected dimensions produce an invalid {description}.");
        }
    }
}
