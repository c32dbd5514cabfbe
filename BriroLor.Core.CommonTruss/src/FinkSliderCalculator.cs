/*
 * Solves a raised-heel slider Fink truss: it validates the parameters, resolves the heel, and
 * turns span, pitch, member depths and slider depth into joint coordinates and nine closed member
 * outlines. Calculate checks the truss type and delegates to CalculateSharedGeometry, which does
 * all other work in one pass and returns an immutable FinkSliderGeometry. Each outline goes
 * through Profile, which removes repeated points and rejects outlines with fewer than three points
 * or near-zero area. Bad input, an unsupported heel and a zero divisor are all reported as
 * CommonTrussCalculationException. FinkMetalPlateCalculator has an overload that takes this
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Deterministic Fink normal-member solver for raised heels with
/// SLIDER 2X4 or SLIDER 2X6 configurations.
/// </summary>
public static class FinkSliderCalculator
{
    /// <summary>
    /// Shared tolerance for point closeness, polygon area and divisors.
    /// </summary>
    private const double Epsilon = 1.0E-09;
    /// <summary>
    /// Fixed bearing length, subtracted from the scarf to give ScarfAdjustedInches; it is not read
    /// from the parameters.
    /// </summary>
    private const double StandardBearingInches = 3.5;
    /// <summary>
    /// The run between the two scarfs is split into four equal top-chord panels and three equal
    /// bottom-chord panels.
    /// </summary>
    private const int TopChordPanelCount = 4;
    private const int BottomChordPanelCount = 3;

    /// <summary>
    /// The truss type is compared case-insensitively, so "fink" and "FINK" both pass.
    /// </summary>
    public static FinkSliderGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (!string.Equals(parameters.TrussType, "Fink", StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The slider Fink solver requires Truss Type = Fink.");
        }

        return CalculateSharedGeometry(parameters);
    }

    /// <summary>
    /// Does not check the truss type. It requires Raised Heel = YES (case-insensitive), then
    /// returns the full geometry or throws.
    /// </summary>
    internal static FinkSliderGeometry CalculateSharedGeometry(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (!string.Equals(
                parameters.RaisedHeel,
                "YES",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new CommonTrussCalculationException(
                "The slider Fink solver requires Raised Heel = YES.");
        }

        // Each failed check names the property by its nameof text, for example SpanInches.
        // Overhangs may be zero; every other checked value must be above zero.
        ValidatePositive(parameters.SpanInches, nameof(parameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
        ValidateNonNegative(parameters.OverhangLeftInches, nameof(parameters.OverhangLeftInches));
        ValidateNonNegative(parameters.OverhangRightInches, nameof(parameters.OverhangRightInches));
        ValidatePositive(parameters.TopChordDepthInches, nameof(parameters.TopChordDepthInches));
        ValidatePositive(parameters.BottomChordDepthInches, nameof(parameters.BottomChordDepthInches));
        ValidatePositive(parameters.WebDepthInches, nameof(parameters.WebDepthInches));
        ValidatePositive(parameters.PlyThicknessInches, nameof(parameters.PlyThicknessInches));

        var heel = CommonTrussHeelResolver.Resolve(parameters);

        // Heel types are compared ordinally, so only the exact upper-case SLIDER_2X4 and
        // SLIDER_2X6 strings pass. The same strings select plate widths in
        // FinkMetalPlateCalculator.
        if (!string.Equals(heel.HeelType, "SLIDER_2X4", StringComparison.Ordinal) &&
            !string.Equals(heel.HeelType, "SLIDER_2X6", StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "The slider Fink solver requires a SLIDER raised-heel configuration; " +
                $"the entered heel height selects {heel.HeelType}.");
        }

        // The discard only forces the null check, so the .Value read below cannot fail.
        _ = heel.SliderDepthInches ??
            throw new CommonTrussCalculationException(
                "The SLIDER member depth could not be resolved.");

        var depth = heel.SliderDepthInches.Value;
        var span = parameters.SpanInches;
        var pitch = parameters.PitchX12;
        var overhangLeft = parameters.OverhangLeftInches;
        var overhangRight = parameters.OverhangRightInches;
        var topDepth = parameters.TopChordDepthInches;
        var bottomDepth = parameters.BottomChordDepthInches;
        var webDepth = parameters.WebDepthInches;
        var buttCut = heel.ButtCutInches;
        var bearing = StandardBearingInches;

        // tanPhi is taken straight from the pitch rather than from tan(phi). Example: pitch 6
        // gives tanPhi 0.5, phi ≈ 0.4636, cos ≈ 0.8944 and sin ≈ 0.4472.
        var phi = Math.Atan(pitch / 12.0);
        var tanPhi = pitch / 12.0;
        var cosPhi = Math.Cos(phi);
        var sinPhi = Math.Sin(phi);

        // Pitch is already positive, so these checks mainly reject a pitch so small that the sine
        // or tangent falls within Epsilon before the divisions below.
        EnsureDenominator(tanPhi, "slider pitch tangent");
        EnsureDenominator(cosPhi, "slider pitch cosine");
        EnsureDenominator(sinPhi, "slider pitch sine");

        // The scarf divides the slider depth, reduced by cos(phi) times the butt-cut excess over
        // the bottom depth, by sin(phi). Example: depth 5.5 with buttCut equal to the bottom
        // depth, at pitch 6, gives 5.5/0.4472 ≈ 12.30 and scarfAdjusted ≈ 8.80.
        var scarfTotal = (depth - cosPhi * (buttCut - bottomDepth)) / sinPhi;
        var scarfAdjusted = scarfTotal - bearing;

        // A negative scarf results when cos(phi)·(buttCut − bottomDepth) exceeds the slider depth.
        if (!double.IsFinite(scarfTotal) || scarfTotal <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "The selected heel height produces an invalid SLIDER scarf.");
        }

        // The two scarfs must leave a positive run between them, which keeps every panel length
        // above zero.
        if (2.0 * scarfTotal >= span)
        {
            throw new CommonTrussCalculationException(
                "The span is too short for the selected SLIDER heel geometry.");
        }

        // Example: span 240 with scarf 12.30 leaves 215.40, so the top panels are 53.85 and the
        // bottom panels 71.80, giving l12 = 66.15 and l17 = 84.10.
        var topPanel = (span - 2.0 * scarfTotal) / TopChordPanelCount;
        var bottomPanel = (span - 2.0 * scarfTotal) / BottomChordPanelCount;

        var l12 = topPanel + scarfTotal;
        var l17 = bottomPanel + scarfTotal;

        // Joints 2, 3 and 4 lie on the line z = x·tan(phi) through the origin, and joint 4 mirrors
        // joint 2 about span/2. In the example, joint 2 is (66.15, 33.07) and peak joint 3 is
        // (120, 60).
        var x2 = l12;
        var y2 = tanPhi * x2;

        var x3 = span / 2.0;
        var y3 = tanPhi * x3;

        var x4 = span - x2;
        var y4 = y2;

        // Joint 5 is the right end, and joint 6 mirrors joint 7. Joint 7's height is bottomDepth −
        // buttCut, which is 0 when the two are equal.
        var x5 = span;
        var x6 = span - l17;

        var x7 = l17;
        var y7 = bottomDepth - buttCut;

        // hypotenuse12/12 equals 1/cos(phi), so topDepth·hypotenuse12/12 is the plumb height of
        // the top chord. Pitch 6 gives √180 ≈ 13.42 and a factor of 1.118.
        var hypotenuse12 = Math.Sqrt(pitch * pitch + 144.0);
        // The lower top-chord line is extended past each end by the overhang along the same slope,
        // so its end drops below zero by overhang·tan(phi).
        var topLeftZ = -overhangLeft * tanPhi;
        var peakTopZ = y3 + topDepth * hypotenuse12 / 12.0;
        var topLeftUpperZ = topLeftZ + topDepth * hypotenuse12 / 12.0;
        var topRightX = overhangRight + x5;
        var topRightZ = -overhangRight * tanPhi;
        var topRightUpperZ = topRightZ + topDepth * hypotenuse12 / 12.0;

        // theta1 is the central-web angle from joint 7 to the peak. theta2 is the side-web angle
        // from joint 7 to joint 2, measured from horizontal.
        var theta1 = Math.Atan((y3 - y7) / (x3 - x7));
        // Example: theta1 = atan(60/35.90) ≈ 1.031 rad and theta2 = atan(33.07/17.95) ≈ 1.073 rad.
        var theta2 = Math.Atan((y2 - y7) / (x7 - x2));

        var sinTheta1 = Math.Sin(theta1);
        var cosTheta1 = Math.Cos(theta1);
        var sinTheta1MinusPhi = Math.Sin(theta1 - phi);

        var sinTheta2 = Math.Sin(theta2);
        var cosTheta2 = Math.Cos(theta2);
        // cos(π/2 − theta2 − phi) equals sin(theta2 + phi), the sine of the angle between the side
        // web and the top chord. It is used to step along the chord by half the web depth.
        var sideWebChordSin = Math.Cos(Math.PI / 2.0 - theta2 - phi);

        // Each of these values is a divisor below, so a zero or non-finite one ends the solve here
        // instead of producing infinite coordinates.
        EnsureDenominator(sinTheta1, "central-web theta sine");
        EnsureDenominator(cosTheta1, "central-web theta cosine");
        EnsureDenominator(sinTheta1MinusPhi, "central-web top intersection");
        EnsureDenominator(sinTheta2, "side-web theta sine");
        EnsureDenominator(cosTheta2, "side-web theta cosine");
        EnsureDenominator(sideWebChordSin, "side-web top intersection");

        // Half the web depth divided by the cosine or sine of the web angle gives the vertical or
        // horizontal distance from the centreline to a web edge, where that edge crosses a
        // vertical or horizontal line. Points 10, 11 and 12 use the angle to the top chord
        // instead, to find where the edges meet the chord.
        var y9 = y3 - webDepth / 2.0 / cosTheta1;
        var x9 = x7 + webDepth / 2.0 / sinTheta1;
        var y8 = y7 + webDepth / 2.0 / cosTheta1;
        var x10 = x3 - cosPhi * webDepth / 2.0 / sinTheta1MinusPhi;
        var y10 = y3 - sinPhi * webDepth / 2.0 / sinTheta1MinusPhi;

        // Right-hand web points mirror the left ones about the right end: x becomes x5 − x, and
        // heights are unchanged.
        var x16 = x5 - x9;
        var x14 = x5 - x10;

        var x13 = x7 - webDepth / 2.0 / sinTheta2;
        var x12 = x2 - cosPhi * webDepth / 2.0 / sideWebChordSin;
        var y12 = y2 - sinPhi * webDepth / 2.0 / sideWebChordSin;
        var x11 = x2 + cosPhi * webDepth / 2.0 / sideWebChordSin;
        var y11 = y2 + sinPhi * webDepth / 2.0 / sideWebChordSin;
        var y15 = y7 + webDepth / 2.0 / cosTheta2;

        var x13Right = x5 - x13;
        var x12Right = x5 - x12;
        var x11Right = x5 - x11;

        // The slider runs to span/8. Point 4 lies on the line of slope tan(phi) through
        // (scarfTotal, y7), and point 5 is point 4 shifted one slider depth perpendicular to the
        // pitch. Example: span 240 gives x4 = 30, y4 ≈ 8.85, x5 ≈ 27.54 and y5 ≈ 13.77.
        var x4Slider = span / 8.0;
        var x5Slider = x4Slider - depth * sinPhi;
        var y4Slider = tanPhi * (x4Slider - scarfTotal) + y7;
        var y5Slider = y4Slider + depth * cosPhi;
        var x4SliderRight = x5 - x4Slider;
        var x5SliderRight = x5 - x5Slider;

        // Nine outlines in a fixed order. Each point list is walked in order as a polygon, and the
        // angle passed with it is the member's grain direction. BC spans the full width from
        // −buttCut to y7, a height equal to the bottom-chord depth.
        var members = new[]
        {
            Profile(
                "BC",
                0.0,
                (0.0, y7),
                (0.0, -buttCut),
                (span, -buttCut),
                (span, y7)),
            Profile(
                "TCL",
                phi,
                (-overhangLeft, topLeftZ),
                (x3, y3),
                (x3, peakTopZ),
                (-overhangLeft, topLeftUpperZ)),
            Profile(
                "TCR",
                -phi,
                (topRightX, topRightZ),
                (x3, y3),
                (x3, peakTopZ),
                (topRightX, topRightUpperZ)),
            Profile(
                "CWL",
                theta1,
                (x3, y3),
                (x3, y9),
                (x9, y7),
                (x7, y7),
                (x7, y8),
                (x10, y10)),
            Profile(
                "CWR",
                -theta1,
                (x3, y3),
                (x3, y9),
                (x16, y7),
                (x6, y7),
                (x6, y8),
                (x14, y10)),
            Profile(
                "SWL",
                -theta2,
                (x7, y7),
                (x13, y7),
                (x12, y12),
                (x11, y11),
                (x7, y15)),
            Profile(
                "SWR",
                theta2,
                (x6, y7),
                (x13Right, y7),
                (x12Right, y12),
                (x11Right, y11),
                (x6, y15)),
            Profile(
                "SLDRL",
                phi,
                (0.0, 0.0),
                (0.0, y7),
                (scarfTotal, y7),
                (x4Slider, y4Slider),
                (x5Slider, y5Slider)),
            Profile(
                "SLDRR",
                -phi,
                (span, 0.0),
                (span, y7),
                (span - scarfTotal, y7),
                (x4SliderRight, y4Slider),
                (x5SliderRight, y5Slider))
        };

        // Every intermediate joint and slider value is returned alongside the members.
        return new FinkSliderGeometry
        {
            SpanInches = span,
            PitchX12 = pitch,
            PhiRadians = phi,
            BearingInches = bearing,
            TopChordPanelCount = TopChordPanelCount,
            BottomChordPanelCount = BottomChordPanelCount,
            ButtCutInches = buttCut,
            HeelHeightInches = heel.HeelHeightInches,
            HeelType = heel.HeelType,
            SliderDepthInches = depth,
            ScarfTotalInches = scarfTotal,
            ScarfAdjustedInches = scarfAdjusted,
            TopChordPanelLengthInches = topPanel,
            BottomChordPanelLengthInches = bottomPanel,
            L12Inches = l12,
            L17Inches = l17,
            X2Inches = x2,
            Y2Inches = y2,
            X3Inches = x3,
            Y3Inches = y3,
            X4Inches = x4,
            Y4Inches = y4,
            X5Inches = x5,
            X6Inches = x6,
            X7Inches = x7,
            Y7Inches = y7,
            Theta1Radians = theta1,
            Theta2Radians = theta2,
            Hypotenuse12 = hypotenuse12,
            SliderX4Inches = x4Slider,
            SliderX5Inches = x5Slider,
            SliderY4Inches = y4Slider,
            SliderY5Inches = y5Slider,
            SliderX4RightInches = x4SliderRight,
            SliderX5RightInches = x5SliderRight,
            NormalMembers = members
        };
    }

    /// <summary>
    /// Consecutive points within Epsilon on both axes collapse to one, and a last point matching
    /// the first is dropped so the polygon is not closed twice. With y7 = 0, the slider's (0,0) and
    /// (0,y7) merge, leaving four points. The result must keep at least three points and a non-zero
    /// area in either winding.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name,
        double grainAngleRadians,
        params (double X, double Z)[] rawPoints)
    {
        var points = new List<CommonTrussPoint2>(rawPoints.Length);

        foreach ((double x, double z) in rawPoints)
        {
            var point = new CommonTrussPoint2(x, z);

            if (points.Count == 0 || !Close(points[^1], point))
            {
                points.Add(point);
            }
        }

        if (points.Count > 1 && Close(points[0], points[^1]))
        {
            points.RemoveAt(points.Count - 1);
        }

        if (points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                $"Fink member {name} has fewer than three profile points.");
        }

        if (Math.Abs(PolygonArea(points)) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                $"Fink member {name} produced a degenerate profile.");
        }

        return new CommonTrussMemberProfile(
            name,
            grainAngleRadians,
            [.. points]);
    }

    /// <summary>
    /// The tolerance is checked per axis, so it forms a square box rather than a circle.
    /// </summary>
    private static bool Close(CommonTrussPoint2 a, CommonTrussPoint2 b)
    {
        return Math.Abs(a.X - b.X) <= Epsilon &&
               Math.Abs(a.Z - b.Z) <= Epsilon;
    }

    /// <summary>
    /// Shoelace sum over all edges, with the modulo wrapping the last point back to the first. The
    /// result is positive for counter-clockwise points and negative for clockwise ones, so callers
    /// compare its absolute value. Example: (0,0), (2,0), (2,1) gives (0 + 2 + 0)/2 = 1.
    /// </summary>
    private static double PolygonArea(IReadOnlyList<CommonTrussPoint2> points)
    {
        var sum = 0.0;

        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            sum += a.X * b.Z - b.X * a.Z;
        }

        return sum * 0.5;
    }

    /// <summary>
    /// Rejects NaN and infinity as well as zero and negative values.
    /// </summary>
    private static void ValidatePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than zero.");
        }
    }

    /// <summary>
    /// Zero passes; NaN, infinity and negative values fail.
    /// </summary>
    private static void ValidateNonNegative(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException(
                $"{name} must be a finite value greater than or equal to zero.");
        }
    }

    /// <summary>
    /// Anything within Epsilon of zero, or not finite, is treated as unusable as a divisor.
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

/// <summary>
/// Immutable result of the slider solve; every property must be set at construction. Joint
/// coordinates are in inches, with X horizontal and Y vertical.
/// </summary>
public sealed class FinkSliderGeometry
{
    public required double SpanInches { get; init; }

    public required double PitchX12 { get; init; }

    public required double PhiRadians { get; init; }

    public required double BearingInches { get; init; }

    public required int TopChordPanelCount { get; init; }

    public required int BottomChordPanelCount { get; init; }

    public required double ButtCutInches { get; init; }

    public required double HeelHeightInches { get; init; }

    public required string HeelType { get; init; }

    public required double SliderDepthInches { get; init; }

    public required double ScarfTotalInches { get; init; }

    /// <summary>
    /// The scarf length less the fixed 3.5 bearing.
    /// </summary>
    public required double ScarfAdjustedInches { get; init; }

    public required double TopChordPanelLengthInches { get; init; }

    public required double BottomChordPanelLengthInches { get; init; }

    public required double L12Inches { get; init; }

    public required double L17Inches { get; init; }

    public required double X2Inches { get; init; }

    public required double Y2Inches { get; init; }

    public required double X3Inches { get; init; }

    public required double Y3Inches { get; init; }

    public required double X4Inches { get; init; }

    /// <summary>
    /// Always equal to Y2Inches, because joint 4 mirrors joint 2.
    /// </summary>
    public required double Y4Inches { get; init; }

    public required double X5Inches { get; init; }

    public required double X6Inches { get; init; }

    public required double X7Inches { get; init; }

    public required double Y7Inches { get; init; }

    public required double Theta1Radians { get; init; }

    public required double Theta2Radians { get; init; }

    public required double Hypotenuse12 { get; init; }

    /// <summary>
    /// Left slider points; the Right values are their X5 mirrors and share the left heights.
    /// </summary>
    public required double SliderX4Inches { get; init; }

    public required double SliderX5Inches { get; init; }

    public required double SliderY4Inches { get; init; }

    public required double SliderY5Inches { get; init; }

    public required double SliderX4RightInches { get; init; }

    public required double SliderX5RightInches { get; init; }

    /// <summary>
    /// Members in the order BC, TCL, TCR, CWL, CWR, SWL, SWR, SLDRL, SLDRR.
    /// </summary>
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }

    /// <summary>
    /// Finds a member by exact, case-sensitive name. Enumerable.First throws
    /// InvalidOperationException when no member matches.
    /// </summary>
    public CommonTrussMemberProfile Member(string name)
    {
        return NormalMembers.First(
            member => string.Equals(member.Name, name, StringComparison.Ordinal));
    }
}
